using System;
using Android.App;
using Android.Views;
using Android.Widget;

namespace WhiteboardAndroid.WhiteboardView
{
    /// <summary>
    /// The pickers the tool column and the status bar open: the colour and line thickness grids
    /// and the list of the users in the session.
    /// </summary>
    public partial class WhiteboardActivity
    {
        private void UserListClicked()
        {
            if (this.UserListAdapter == null)
            {
                return;
            }

            Android.App.AlertDialog.Builder alert = new Android.App.AlertDialog.Builder(this);
            alert.SetTitle("Users");
            alert.SetAdapter(this.UserListAdapter, (senderAlert, args) =>
            {
                // The list only shows who is in the session.
            });
            alert.Show();
        }

        private void ColorDlg()
        {
            ColorPickerAdapter adapter = new ColorPickerAdapter();
            this.PickerDlg(adapter, position =>
            {
                this.whiteboard.SetStrokeColor(adapter.GetColor(position));
                this.whiteboard.SetStrokeColorUI(adapter.GetColor(position));
            });
        }

        private void LineThicknessDlg()
        {
            this.PickerDlg(new LineThicknessAdapter(), position =>
            {
                this.whiteboard.SetStrokeWidth(position);
                this.whiteboard.SetStrokeWidthUI(position);
            });
        }

        // A grid of the adapter's cells in a popup beside the tool column; a tap on a cell picks it.
        private void PickerDlg(BaseAdapter adapter, Action<int> picked)
        {
            Dialog dialog = new Dialog(this);
            dialog.RequestWindowFeature((int)WindowFeatures.NoTitle);

            GridView grid = new GridView(this)
            {
                Adapter = adapter
            };
            grid.SetNumColumns(adapter.Count);
            grid.ItemClick += delegate (object sender, AdapterView.ItemClickEventArgs e)
            {
                dialog.Dismiss();
                picked(e.Position);
            };

            dialog.SetContentView(grid);
            dialog.Show();
        }
    }
}
