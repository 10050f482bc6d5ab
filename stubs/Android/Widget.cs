// Stand-in for Android.Widget and Android.Text (Mono.Android): text and image views, buttons, check boxes,
// linear/relative/scroll layouts with their measuring, adapters, a grid, and Toast (texts recorded).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Graphics;
using Android.Host;
using Android.Views;

namespace Android.Text
{
    public class TextPaint : Paint
    {
        public TextPaint() { AntiAlias = true; }
    }
}

namespace Android.Text.Method
{
    public class ScrollingMovementMethod : Java.Lang.Object { }
}

namespace Android.Text.Style
{
    public class StyleSpan : Java.Lang.Object { }
}

namespace Android.Widget
{
    public enum Orientation { Horizontal = 0, Vertical = 1 }

    public enum LayoutRules { AlignParentRight = 11, AlignParentBottom = 12, CenterInParent = 13 }

    public enum ToastLength { Short = 0, Long = 1 }

    public class Toast : Java.Lang.Object
    {
        static readonly List<string> shown = new List<string>();
        readonly string text;

        Toast(string text) { this.text = text; }

        public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast(text);

        public void Show() { lock (shown) shown.Add(text); }

        /// <summary>Stand-in: every toast text shown so far, oldest first.</summary>
        public static string[] Texts { get { lock (shown) return shown.ToArray(); } }

        /// <summary>Stand-in: the text of the last toast shown, or null.</summary>
        public static string LastText { get { lock (shown) return shown.LastOrDefault(); } }
    }

    public class TextView : View
    {
        string text = "";
        float textSize = 14;
        int width = -1;

        public TextView(Context context) : base(context) { Paint.TextSize = textSize * Device.Density; }

        public Text.TextPaint Paint { get; } = new Text.TextPaint();
        public GravityFlags Gravity { get; set; }
        public Color TextColor { get; private set; } = Color.Black;

        public string Text
        {
            get => text;
            set { text = value ?? ""; RequestLayout(); }
        }

        /// <summary>In scaled pixels (sp), as on Android.</summary>
        public float TextSize
        {
            get => textSize;
            set { textSize = value; Paint.TextSize = value * Device.Density; RequestLayout(); }
        }

        public void Append(string more) { Text = text + more; }
        public void SetTextColor(Color color) { TextColor = color; }
        public void SetWidth(int pixels) { width = pixels; RequestLayout(); }
        public void SetMaxLines(int lines) { }

        internal override (int w, int h)? ContentSize()
        {
            using (var font = Paint.Font())
            {
                int w = width >= 0 ? width : (int)Math.Ceiling(Paint.MeasureText(text)) + PaddingLeft + PaddingRight;
                return (w, (int)Math.Ceiling(font.Spacing) + PaddingTop + PaddingBottom);
            }
        }
    }

    public class EditText : TextView
    {
        public EditText(Context context) : base(context) { }
    }

    public class Button : TextView
    {
        public Button(Context context) : base(context) { }
    }

    public class CompoundButton : Button
    {
        public CompoundButton(Context context) : base(context) { }

        public bool Checked { get; set; }

        public override bool PerformClick()
        {
            Checked = !Checked;
            base.PerformClick();
            return true;
        }
    }

    public class CheckBox : CompoundButton
    {
        public CheckBox(Context context) : base(context) { }
    }

    public class ImageView : View
    {
        public ImageView(Context context) : base(context) { }

        /// <summary>Stand-in: the drawable resource id last set, or 0.</summary>
        public int ImageResource { get; private set; }

        /// <summary>Stand-in: the bitmap last set, or null.</summary>
        public Bitmap ImageBitmap { get; private set; }

        public void SetImageResource(int resId) { ImageResource = resId; ImageBitmap = null; RequestLayout(); }
        public void SetImageBitmap(Bitmap bm) { ImageBitmap = bm; ImageResource = 0; RequestLayout(); }

        // icons are 48 dp squares
        internal override (int w, int h)? ContentSize()
        {
            int w = ImageBitmap?.Width ?? (ImageResource != 0 ? (int)(48 * Device.Density) : 0);
            int h = ImageBitmap?.Height ?? w;
            return (w + PaddingLeft + PaddingRight, h + PaddingTop + PaddingBottom);
        }
    }

    public class ImageButton : ImageView
    {
        public ImageButton(Context context) : base(context) { }
    }

    public class LinearLayout : ViewGroup
    {
        public new class LayoutParams : ViewGroup.LayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height) { }
        }

        Orientation orientation;

        public LinearLayout(Context context) : base(context) { }

        public Orientation Orientation
        {
            get => orientation;
            set { orientation = value; RequestLayout(); }
        }

        // children one after another along the orientation, each offered what the earlier ones left
        internal override void Measure(int w, Spec wm, int h, Spec hm)
        {
            bool vertical = orientation == Orientation.Vertical;
            int padW = PaddingLeft + PaddingRight, padH = PaddingTop + PaddingBottom, used = 0, cross = 0;
            foreach (var c in Shown)
            {
                var lp = ParamsOf(c);
                var (cw, cwm) = ChildSpec(w - padW - (vertical ? 0 : used), wm, lp.Width);
                var (ch, chm) = ChildSpec(h - padH - (vertical ? used : 0), hm, lp.Height);
                c.Measure(cw, cwm, ch, chm);
                used += vertical ? c.MeasuredHeight : c.MeasuredWidth;
                if ((vertical ? lp.Width : lp.Height) != LayoutParams.MatchParent || (vertical ? wm : hm) == Spec.Exactly) cross = Math.Max(cross, vertical ? c.MeasuredWidth : c.MeasuredHeight);
            }
            MeasuredWidth = Resolve((vertical ? cross : used) + padW, w, wm);
            MeasuredHeight = Resolve((vertical ? used : cross) + padH, h, hm);
            // children that match the parent across take the final size, as Android's forceUniformWidth/Height
            foreach (var c in Shown)
            {
                var lp = ParamsOf(c);
                if (vertical && lp.Width == LayoutParams.MatchParent && c.MeasuredWidth != MeasuredWidth - padW)
                    c.Measure(MeasuredWidth - padW, Spec.Exactly, c.MeasuredHeight, Spec.Exactly);
                else if (!vertical && lp.Height == LayoutParams.MatchParent && c.MeasuredHeight != MeasuredHeight - padH)
                    c.Measure(c.MeasuredWidth, Spec.Exactly, MeasuredHeight - padH, Spec.Exactly);
            }
        }

        internal override void LayoutChildren(List<Action> changed)
        {
            int x = PaddingLeft, y = PaddingTop;
            foreach (var c in Shown)
            {
                c.Layout(x, y, changed);
                if (orientation == Orientation.Vertical) y += c.Height; else x += c.Width;
            }
        }
    }

    public class RelativeLayout : ViewGroup
    {
        public new class LayoutParams : ViewGroup.LayoutParams
        {
            internal readonly HashSet<LayoutRules> Rules = new HashSet<LayoutRules>();

            public LayoutParams(int width, int height) : base(width, height) { }

            public void AddRule(LayoutRules verb) { Rules.Add(verb); }
        }

        public RelativeLayout(Context context) : base(context) { }

        public GravityFlags Gravity { get; private set; }
        public void SetGravity(GravityFlags gravity) { Gravity = gravity; }

        // children at the top left, or where their rules put them
        internal override void LayoutChildren(List<Action> changed)
        {
            int innerW = Width - PaddingLeft - PaddingRight, innerH = Height - PaddingTop - PaddingBottom;
            foreach (var c in Shown)
            {
                var rules = (c.LayoutParameters as LayoutParams)?.Rules ?? new HashSet<LayoutRules>();
                int x = PaddingLeft, y = PaddingTop;
                if (rules.Contains(LayoutRules.CenterInParent)) { x += (innerW - c.MeasuredWidth) / 2; y += (innerH - c.MeasuredHeight) / 2; }
                if (rules.Contains(LayoutRules.AlignParentRight)) x = PaddingLeft + innerW - c.MeasuredWidth;
                if (rules.Contains(LayoutRules.AlignParentBottom)) y = PaddingTop + innerH - c.MeasuredHeight;
                c.Layout(x, y, changed);
            }
        }
    }

    public class ScrollView : ViewGroup
    {
        public ScrollView(Context context) : base(context) { }

        public bool FullScroll(FocusSearchDirection direction) => true;

        // the child may be as tall as it likes
        internal override void Measure(int w, Spec wm, int h, Spec hm)
        {
            int padW = PaddingLeft + PaddingRight, padH = PaddingTop + PaddingBottom, cw = 0, ch = 0;
            foreach (var c in Shown)
            {
                var (sw, swm) = ChildSpec(w - padW, wm, ParamsOf(c).Width);
                c.Measure(sw, swm, 0, Spec.Unspecified);
                cw = Math.Max(cw, c.MeasuredWidth); ch = Math.Max(ch, c.MeasuredHeight);
            }
            MeasuredWidth = Resolve(cw + padW, w, wm);
            MeasuredHeight = Resolve(ch + padH, h, hm);
        }
    }

    public interface IListAdapter
    {
        int Count { get; }
        Java.Lang.Object GetItem(int position);
        long GetItemId(int position);
        View GetView(int position, View convertView, ViewGroup parent);
    }

    public abstract class BaseAdapter : Java.Lang.Object, IListAdapter
    {
        public abstract int Count { get; }
        public abstract Java.Lang.Object GetItem(int position);
        public abstract long GetItemId(int position);
        public abstract View GetView(int position, View convertView, ViewGroup parent);
    }

    public class ArrayAdapter : BaseAdapter
    {
        readonly Context context;
        readonly IList items;

        public ArrayAdapter(Context context, int textViewResourceId, IList objects)
        {
            this.context = context;
            items = objects;
        }

        public override int Count => items.Count;
        public override Java.Lang.Object GetItem(int position) => null;
        public override long GetItemId(int position) => position;

        /// <summary>Stand-in: the text of item `position`.</summary>
        public string GetItemText(int position) => items[position]?.ToString();

        // android.R.layout.simple_list_item_1: one TextView with the item's text
        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            var view = convertView as TextView ?? new TextView(context);
            view.Text = GetItemText(position);
            return view;
        }
    }

    public class ArrayAdapter<T> : ArrayAdapter
    {
        public ArrayAdapter(Context context, int textViewResourceId, T[] objects) : base(context, textViewResourceId, objects) { }
    }

    public abstract class AdapterView : ViewGroup
    {
        public class ItemClickEventArgs : EventArgs
        {
            public ItemClickEventArgs(AdapterView parent, View view, int position, long id) { Parent = parent; View = view; Position = position; Id = id; }
            public AdapterView Parent { get; }
            public View View { get; }
            public int Position { get; }
            public long Id { get; }
        }

        protected AdapterView(Context context) : base(context) { }

        public IListAdapter Adapter { get; set; }
        public event EventHandler<ItemClickEventArgs> ItemClick;

        public bool PerformItemClick(View view, int position, long id)
        {
            if (ItemClick == null) return false;
            ItemClick(this, new ItemClickEventArgs(this, view, position, id));
            return true;
        }
    }

    public abstract class AbsListView : AdapterView
    {
        public new class LayoutParams : ViewGroup.LayoutParams
        {
            public LayoutParams(int width, int height) : base(width, height) { }
        }

        protected AbsListView(Context context) : base(context) { }
    }

    public class GridView : AbsListView
    {
        public GridView(Context context) : base(context) { }

        public void SetNumColumns(int numColumns) { }
    }
}
