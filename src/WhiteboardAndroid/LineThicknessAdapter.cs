/*
 * Supplies four drawable images to an adapter view and shows each as a 100x100 ImageButton on a
 * fixed background. Unlike the colour adapter it offers no value lookup, so a selection is known
 * only by its position, which is also its id.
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
    public class LineThicknessAdapter : BaseAdapter
    {
        /// <summary>
        /// The array order decides which position maps to which drawable, from 0 to 3.
        /// </summary>
        int[] thickness = new int[] { Resource.Drawable.size_1, Resource.Drawable.size_2, Resource.Drawable.size_3, Resource.Drawable.size_4 };

        public LineThicknessAdapter()
        {
        }

        public override int Count => thickness.Length;

        public override Java.Lang.Object GetItem(int position)
        {
            // No item object is exposed, so callers work from the selected position alone.
            return null;
        }

        public override long GetItemId(int position)
        {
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
                // The cast relies on recycled views being ImageButtons created by this adapter.
                button = (ImageButton)convertView;
            }

            if (button != null)
            {
                // Focus and clicks are turned off so taps pass through to the containing view's
                // item selection.
                button.Focusable = false;
                button.FocusableInTouchMode = false;
                button.Clickable = false;
                // Every image gets the same opaque grey-green background, with ARGB 255, 193, 205,
                // 193.
                button.SetBackgroundColor(Color.Argb(255, 193, 205, 193));
                button.SetImageResource(thickness[position]);
            }

            return button;
        }

    }
}
