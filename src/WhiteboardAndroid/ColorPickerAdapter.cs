/*
 * Supplies a fixed palette of seven colours to an Android adapter view and draws each entry as a
 * 100x100 ImageButton filled with its colour. GetColor maps a selected position back to its packed
 * value, and convertView is reused when the framework passes one back.
 */
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Views;
using Android.Widget;
using static Android.Widget.AdapterView;

namespace WhiteboardAndroid
{
    public class ColorPickerAdapter : BaseAdapter
    {
        /// <summary>
        /// Each entry is packed as 0xAARRGGBB, and every one has full alpha.
        /// </summary>
        uint[] colors = new uint[] { 0xFFFF0000, 0xFF00FF00, 0xFF0000FF, 0xFFFFFF00, 0xFFA52A2A, 0xFFFFFFFF, 0xFF000000 };

        public ColorPickerAdapter()
        {
        }

        public uint GetColor(int position)
        {
            return position < colors.Length ? colors[position] : uint.MaxValue;
        }

        public override int Count => colors.Length;

        public override Java.Lang.Object GetItem(int position)
        {
            // Items are not exposed as Java objects, so callers read a selection's value through
            // GetColor.
            return null;
        }

        public override long GetItemId(int position)
        {
            // The position doubles as the item id.
            return position;
        }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            ImageButton button = null;

            if (convertView == null)
            {
                button = new ImageButton(parent.Context); // menuItemWidth, menuItemHeight
                AbsListView.LayoutParams layoutParams = new AbsListView.LayoutParams(100, 100);
                button.LayoutParameters = layoutParams;
            }
            else
            {
                button = (ImageButton)convertView;
            }

            if (button != null)
            {
                // Focus and clicks are turned off so the button does not consume taps and the
                // containing view's item selection still fires.
                button.Focusable = false;
                button.FocusableInTouchMode = false;
                button.Clickable = false;
                // Splits the packed value into bytes, so 0xFFA52A2A gives alpha 255, red 165,
                // green 42 and blue 42.
                button.SetBackgroundColor(Color.Argb((int)((colors[position] & 0xFF000000) >> 24),
                    (int)((colors[position] & 0x00FF0000) >> 16), (int)((colors[position] & 0x0000FF00) >> 8), (int)colors[position] & 0x000000FF));
            }

            return button;
        }

    }
}
