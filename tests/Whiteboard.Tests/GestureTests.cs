using System.Collections.Generic;
using System.Linq;
using Android.Host;
using Android.Views;
using Norritec.Shared.Pointer;
using WhiteboardAndroid.WhiteboardView;
using Xunit;

namespace Whiteboard.Tests
{
    public class GestureTests
    {
        private readonly List<PointerActions> actions = new List<PointerActions>();
        private readonly InteractiveLayer layer;
        private long down;

        public GestureTests()
        {
            layer = new InteractiveLayer(Android.App.Application.Context);
            layer.OnPointerEvents += (sender, e) => { actions.Add(e.action); return true; };
            down = UiQueue.Now;
        }

        private void Touch(long at, MotionEventActions action, params float[] xy)
        {
            float[] xs = xy.Where((v, i) => i % 2 == 0).ToArray(), ys = xy.Where((v, i) => i % 2 == 1).ToArray();
            UiQueue.Advance(down + at - UiQueue.Now);
            layer.OnTouchEvent(MotionEvent.Obtain(down, down + at, action, xs, ys));
        }

        [Fact]
        public void DragGivesDownMovesUp()
        {
            Touch(0, MotionEventActions.Down, 100, 100);
            for (int i = 1; i <= 5; i++)
                Touch(150 + i * 40, MotionEventActions.Move, 100 + i * 5, 100 + i * 3);
            Touch(400, MotionEventActions.Up, 125, 115);

            Assert.Equal(PointerActions.Down, actions.First());
            Assert.Equal(PointerActions.Up, actions.Last());
            Assert.True(actions.Skip(1).Take(actions.Count - 2).All(a => a == PointerActions.Move));
            Assert.True(actions.Count >= 4);
        }

        [Fact]
        public void TapGivesSingleTap()
        {
            Touch(0, MotionEventActions.Down, 200, 200);
            Touch(50, MotionEventActions.Up, 201, 200);
            UiQueue.Advance(400);

            Assert.Equal(new[] { PointerActions.SingleTap }, actions);
        }

        [Fact]
        public void TwoFingersPanAndScale()
        {
            Touch(0, MotionEventActions.Down, 300, 300);
            Touch(20, MotionEventActions.Pointer2Down, 300, 300, 400, 300);
            for (int i = 1; i <= 6; i++)
                Touch(20 + i * 30, MotionEventActions.Move, 300 - i * 10, 300 + i * 8, 400 + i * 30, 300 + i * 8);
            Touch(250, MotionEventActions.Pointer2Up, 240, 348, 580, 348);
            Touch(260, MotionEventActions.Up, 240, 348);

            Assert.Equal(PointerActions.StartPan, actions.First());
            Assert.Contains(PointerActions.Pan, actions);
            Assert.Contains(PointerActions.Scale, actions);
            Assert.DoesNotContain(PointerActions.Down, actions);
        }
    }
}
