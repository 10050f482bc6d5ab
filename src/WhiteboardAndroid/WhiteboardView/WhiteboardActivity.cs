/*
 * Hosts the whiteboard screen. It builds the ad banner, status bar, tool column and three stacked
 * drawing layers in code, then hands pointer input and drawing to a WhiteboardApp instance, which
 * calls back through the public IUserIO methods here. Toolbar taps reach ItemClick by view id and
 * fan out to dialogs or tool changes. Several actions first show an interstitial ad and run their
 * real work when it closes, or at once if no ad is loaded. File load, save and image pick go
 * through system pickers and OnActivityResult, and settings are restored at startup and written
 * back on every pause.
 */
using System;
using System.IO;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Widget;
using Android.Graphics;
using Android.Views;
using Android.Util;
using Android.Preferences;
using Android.Gms.Ads;
using Plugin.InAppBilling;
using Xamarin.Essentials;
using Norritec.WhiteboardApp;
using Norritec.Shared.Graphics;
using Norritec.Shared.Pointer;
using Norritec.Shared.Utilities;
using Norritec.Shared.AndroidUtilites;
using Plugin.CurrentActivity;
using Android.Support.V4.App;
using Android.Support.V4.Content;
using Android.Content.PM;
using System.Threading;
using Android.Views.InputMethods;
using Android.Text;
using GraphicType = Norritec.Shared.Graphics.GraphicType;
using System.Threading.Tasks;
using Android.Content.Res;
using Android.Media;
using System.Collections.Generic;
using System.Text;
using Android.Provider;
using Android.Text.Method;


using System.Globalization;
using Path = System.IO.Path;

namespace WhiteboardAndroid.WhiteboardView
{
    [Activity(Label = "Norritec Whiteboard", ConfigurationChanges = ConfigChanges.Orientation | Android.Content.PM.ConfigChanges.ScreenSize | Android.Content.PM.ConfigChanges.Keyboard, MainLauncher = true, Icon = "@drawable/icon")]
    [IntentFilter(new[] { Intent.ActionView }, DataHost = "*", DataSchemes = new[] { "file", "content" }, DataPathPatterns = new[] { ".*\\\\.mbw" }, DataMimeType = "*/*", Categories = new[] { Android.Content.Intent.CategoryDefault }, Label = "Norritec Whiteboard")]
    public partial class WhiteboardActivity : Activity, IUserIO
    {
        // Hint version this build shows. It is written to preferences on every pause and compared
        // with the stored value in OnCreate to decide whether the startup hints appear.
        int CurrentWhatsNewVersion = 1;
        // Number of launches on which the startup hints appear. whatsNewCount starts at 0 on a
        // fresh install and rises by one per qualifying launch, so with 3 the hints show on the
        // first three launches and stop once the stored count reaches 3.
        readonly int WhatsNewMsgCount = 3;

        readonly Color BackgroundColor = Color.White;
        readonly Color StatusBarTextColor = Color.DarkGray;

        // Cell background colors for toolUIObjects: ChooseTool paints the active tool's cell with
        // SelectedBrush and resets the previous tool's cell to DeselectedBrush.
        readonly Color DeselectedBrush = Color.White;
        readonly Color SelectedBrush = Color.LightSkyBlue;
        // Request codes passed to StartActivityForResult. OnActivityResult compares against them
        // to route the picked image, the file to load and the file to save, so the three values
        // must stay distinct.
        public readonly int ImageChosenId = 1000;
        public readonly int LoadFileChosenId = 1001;
        public readonly int SaveFileChosenId = 1002;

        // Last name typed in the export dialog, used to prefill that dialog the next time it
        // opens.
        string exportFilename = string.Empty;
        // Display name of the last document saved through the save picker. SavePressed offers it
        // as the suggested name, and the export dialog falls back to it, without extension, while
        // no export name exists yet.
        string saveFilename = string.Empty;

        // One-shot timer for the startup hints. Holding it in a field keeps a reference to the
        // timer while it waits to fire.
        System.Threading.Timer startupTimer = null;

        // Member count from the previous UpdateUserList call while connected. A higher new count
        // triggers the join message, and the value resets to 0 whenever the state is not
        // connected.
        int currentConnectionCount = 0;

        // Static handle to the activity so the static ExecuteRedrawStatic can reach the
        // interactive and background layers, and so preferences can be opened through it. It is
        // set early in OnCreate and points at the most recently created instance.
        private static WhiteboardActivity wa;

        // Bit mask of layers waiting to be redrawn. RedrawLayer ORs flags in, and
        // ExecuteRedrawStatic acts on each set flag and then clears the mask to 0.
        private static int LayersToRedraw;

        // Array adapter for DisplayChoicesDialog that centers each row's text and pads it 35
        // pixels above and 25 below, giving taller rows than the stock list item.
        internal class ChoiceListAdapter : ArrayAdapter<String>
        {
            public ChoiceListAdapter(Context context, int resourceId, string[] list) : base(context, resourceId, list)
            {

            }
            public override View GetView(int position, View convertView, ViewGroup parent)
            {
                // The base adapter inflates or reuses the row and fills in the text. The cast
                // needs a layout whose root is a TextView, as SimpleListItem1 has.
                TextView view = (TextView)base.GetView(position, convertView, parent);
                view.Gravity = GravityFlags.CenterHorizontal;
                view.SetPadding(0, 35, 0, 25);
                return view;

            }
        }

        #region AdStuff

        // Identifiers handed to the mobile ads SDK: the app id at initialization, the banner unit
        // to the AdView and the interstitial unit to the InterstitialAd.
        readonly string AdAppID = "ca-app-pub-XXXXXXXXXXXXXXXX~XXXXXXXXXX";
        readonly string AdBannerId = "ca-app-pub-XXXXXXXXXXXXXXXX/BANNER_UNIT_ID";
        readonly string AdInterstitialId = "ca-app-pub-XXXXXXXXXXXXXXXX/INTERSTITIAL_UNIT_ID";
        // Listener attached to the interstitial ad. It holds at most one pending action: callers
        // set it just before showing the ad, and when the ad closes the listener asks for the next
        // ad and runs the action once.
        private class AdInterstitialListener : AdListener
        {
            private WhiteboardActivity activity;
            Action runThis;
            public AdInterstitialListener(WhiteboardActivity activity)
            {
                this.activity = activity;
            }
            public void SetAction(Action action)
            {
                this.runThis = action;
            }
            public override void OnAdClosed()
            {
                // Requests the next interstitial straight away so a later action can show an ad
                // again.
                this.activity.RequestNewInterstitial();

                if (runThis != null)
                {
                    this.runThis.Invoke();
                    // Clearing the action makes it one-shot, so a later close without a new
                    // SetAction call does not repeat the load, export or clear.
                    this.runThis = null;
                }
            }
        }
        #endregion

        #region Global Settings

        // Preference keys used by SaveUserApplicationSettings and LoadUserApplicationSettings.
        // Changing a key string makes previously saved values unreachable, and those settings fall
        // back to their defaults.
        const string AppSettingsVersion = "Version";
        const string AppSettingsSnapToGrid = "SnapToGrid";
        const string AppSettingsShowGridLines = "ShowGridLines";
        const string AppSettingsLoginID = "LoginID";
        const string AppSettingsUserName = "UserName";
        const string AppSettingsWhatsNewVersion = "WhatsNewVersion";
        const string AppSettingsWhatsNewCount = "WhatsNewCount";
        const string AppSettingsDeviceID = "DeviceID";
        // Stored hint version and launch count, read from preferences in
        // LoadUserApplicationSettings; both default to 0 when absent.
        int whatsNewVersion;
        int whatsNewCount;



        bool useReleaseServer = false;

        const float MinOpacity = 0.5f;
        const float MaxOpacity = 1f;

        #endregion


        #region UI Elements

        // Status bar widgets created in OnCreate. UserListMenu starts hidden and is shown by
        // UpdateUserList while connected. feedback and appshare may be hidden by
        // RemainingTextLayoutChange when the countdown text does not fit.
        Android.Widget.LinearLayout toolLayout;
        Android.Widget.LinearLayout statusBar;
        Android.Widget.LinearLayout UserListMenu;
        Android.Widget.TextView userList;
        Android.Widget.ArrayAdapter UserListAdapter;
        Android.Widget.TextView connectedText;
        Android.Widget.ImageView feedback;
        Android.Widget.ImageView appshare;
        Android.Widget.TextView remainingText;
        Android.Widget.RelativeLayout adLayout;
        AdView adView;

        // User name typed in the free-session dialog. It is kept here so BeginFreeConnection can
        // use it after the interstitial ad closes.
        string userNameForFreeConnection;

        #endregion

        #region Global Variables

        // Middle drawing layer holding the whiteboard content. It is static so ExecuteRedrawStatic
        // and DrawToBitmap can reach it.
        public static WhiteboardLayer wl;
        InteractiveLayer il;
        BackgroundLayer bl;
        private Norritec.WhiteboardApp.WhiteboardApp whiteboard;

        // Maps drawing tools to their toolbar cells for selection highlighting. Tools absent from
        // the map get no highlight.
        Dictionary<GraphicType, Android.Widget.RelativeLayout> toolUIObjects;
        // Screen metrics read once in OnCreate. Density converts dp sizes to pixels throughout;
        // for example, 50 dp becomes 100 pixels at density 2.
        DisplayMetrics displayMetrics;

        // Full-screen ad created in OnCreate. It is reloaded after each close, on resume when
        // nothing is loaded, and whenever an action finds it not loaded.
        InterstitialAd interstitialAd;


        #endregion

        #region Global Variables

        // Toolbar views built in InitUI. EnableTools and DisableTools change their opacity,
        // ShowConnectionState swaps the connection icon, and SetColorToolRect and SetWidthToolRect
        // replace the swatch and brush images.
        ImageView connectionView;
        TextView userCount;
        RelativeLayout backgroundForUserCount;
        ImageView loadSaveView;
        ImageView clearPageView;
        RelativeLayout editPictureView;
        ImageView editPictureViewImage;
        ImageView penRequestView;
        RelativeLayout lineToolView;
        RelativeLayout pathToolView;
        RelativeLayout path2ObjectToolView;
        RelativeLayout ellipseToolView;
        RelativeLayout rectangleToolView;
        RelativeLayout textToolView;
        RelativeLayout colorToolView;
        ImageView colorRectViewImage;
        RelativeLayout thicknessToolView;
        ImageView thicknessToolViewImage;
        RelativeLayout panZoomView;
        ImageView undoView;
        ImageView settingsView;
        #endregion

        #region UI Display Components

        // Builds the whole UI in code and wires it to the whiteboard engine. The order matters:
        // the layers exist before WhiteboardApp is created and subscribed to their draw events,
        // and settings are loaded only after whiteboard exists because they are written into its
        // settings object. The interstitial ad is created before RequestNewInterstitial, and
        // before OnResume uses it.
        protected override void OnCreate(Bundle bundle)
        {
            base.OnCreate(bundle);

            // Initialize Ads
            MobileAds.Initialize(this, AdAppID);

            // Set before anything that reads preferences or redraws through the static wa.
            wa = this;

            //  Initialize Plugin.CurrentActivity
            CrossCurrentActivity.Current.Init(this, bundle);

            // RequestWindowFeature has to run before SetContentView further down. The flags hide
            // the system status bar and turn on hardware acceleration for the window.
            RequestWindowFeature(WindowFeatures.NoTitle);
            this.Window.SetFlags(WindowManagerFlags.Fullscreen | WindowManagerFlags.HardwareAccelerated, WindowManagerFlags.Fullscreen | WindowManagerFlags.HardwareAccelerated);
            
            this.displayMetrics = new DisplayMetrics();
            this.WindowManager.DefaultDisplay.GetMetrics(displayMetrics);

            // Root column: the ad banner on top, then the status bar, then a row holding the tool
            // column and the drawing area.
            Android.Widget.LinearLayout VBox = new Android.Widget.LinearLayout(this)
            {
                LayoutParameters = new Android.Widget.LinearLayout.LayoutParams(Android.Widget.LinearLayout.LayoutParams.WrapContent, Android.Widget.LinearLayout.LayoutParams.WrapContent),
                Orientation = Android.Widget.Orientation.Vertical
            };
            VBox.SetBackgroundColor(this.BackgroundColor);
            
            adLayout = new RelativeLayout(this)
            {
                LayoutParameters = new Android.Widget.LinearLayout.LayoutParams(
                Android.Widget.LinearLayout.LayoutParams.MatchParent, Android.Widget.LinearLayout.LayoutParams.WrapContent)
            };
            adLayout.SetGravity(GravityFlags.Center);
            VBox.AddView(adLayout);

            adView = new AdView(this)
            {
                AdSize = AdSize.SmartBanner,
                AdUnitId = AdBannerId
            };
            adLayout.AddView(adView);

            statusBar = new Android.Widget.LinearLayout(this)
            {
                LayoutParameters = new Android.Widget.LinearLayout.LayoutParams(Android.Widget.LinearLayout.LayoutParams.MatchParent, Android.Widget.LinearLayout.LayoutParams.WrapContent),
                Orientation = Android.Widget.Orientation.Horizontal
            };
            statusBar.SetBackgroundColor(this.BackgroundColor);
            VBox.AddView(statusBar);

            // Empty spacer at the left of the status bar, 50 dp wide and 26 pixels tall, that
            // indents the connection text.
            Android.Widget.RelativeLayout connectionBox = new Android.Widget.RelativeLayout(this)
            {
                LayoutParameters = new Android.Widget.LinearLayout.LayoutParams((int)(50 * displayMetrics.Density), 26)
            };
            statusBar.AddView(connectionBox);

            connectedText = new Android.Widget.TextView(this)
            {
                TextSize = 16,
                Text = "Not Connected "
            };
            connectedText.SetPadding(0, 0, 5, 0);
            connectedText.SetTextColor(this.StatusBarTextColor);

            statusBar.AddView(connectedText);

            // Group shown only while connected. It holds dividers, an account icon, the name of
            // the user holding the pen and a dropdown arrow; tapping the name or the arrow calls
            // UserListClicked.
            UserListMenu = new Android.Widget.LinearLayout(this)
            {
                LayoutParameters = new Android.Widget.LinearLayout.LayoutParams(Android.Widget.LinearLayout.LayoutParams.WrapContent, Android.Widget.LinearLayout.LayoutParams.WrapContent),
                Orientation = Android.Widget.Orientation.Horizontal,
                Visibility = ViewStates.Gone
            };
            statusBar.AddView(UserListMenu);

            Android.Views.View leftDivider = new Android.Views.View(this)
            {
                LayoutParameters = new Android.Widget.LinearLayout.LayoutParams(1, Android.Widget.LinearLayout.LayoutParams.MatchParent)
            };
            leftDivider.SetPadding(0, 0, 3, 0);
            leftDivider.SetBackgroundColor(Color.Gray);
            UserListMenu.AddView(leftDivider);

            Android.Widget.ImageView userImage = new Android.Widget.ImageView(this)
            {
                LayoutParameters = new Android.Widget.LinearLayout.LayoutParams((int)(20 * displayMetrics.Density), (int)(20 * displayMetrics.Density)),
                Alpha = 0.6f
            };
            userImage.SetPadding(0, 0, 2, 0);
            userImage.SetImageResource(Resource.Drawable.ic_account_circle_black_48dp);
            UserListMenu.AddView(userImage);

            this.userList = new Android.Widget.TextView(this);
            this.userList.TextSize = 16;
            this.userList.Text = "";
            // The width is 200 dp here and after a switch to landscape, and shrinks to 100 dp in
            // portrait through OnConfigurationChanged.
            userList.SetWidth((int)(200 * displayMetrics.Density));
            this.userList.SetTextColor(this.StatusBarTextColor);
            this.userList.SetMaxLines(1);
            this.userList.Click += delegate (object sender, EventArgs e)
            {
                UserListClicked();
            };
            UserListMenu.AddView(this.userList);

            Android.Widget.ImageView userDropdown = new Android.Widget.ImageView(this)
            {
                LayoutParameters = new Android.Widget.LinearLayout.LayoutParams((int)(20 * displayMetrics.Density), (int)(20 * displayMetrics.Density)),
                Alpha = 0.9f
            };
            userDropdown.SetPadding(0, 0, 2, 0);
            userDropdown.SetImageResource(Resource.Drawable.ic_expand_more_black_48dp);
            userDropdown.Click += delegate (object sender, EventArgs e)
            {
                UserListClicked();
            };
            UserListMenu.AddView(userDropdown);

            Android.Views.View rightDivider = new Android.Views.View(this)
            {
                LayoutParameters = new Android.Widget.LinearLayout.LayoutParams(1, Android.Widget.LinearLayout.LayoutParams.MatchParent)
            };
            rightDivider.SetPadding(0, 0, 2, 0);
            rightDivider.SetBackgroundColor(Color.Gray);
            UserListMenu.AddView(rightDivider);

            this.feedback = new Android.Widget.ImageView(this)
            {
                LayoutParameters = new Android.Widget.LinearLayout.LayoutParams((int)(22 * displayMetrics.Density), (int)(22 * displayMetrics.Density))
            };
            this.feedback.SetPadding(4, 0, 8, 0);
            this.feedback.SetImageResource(Resource.Drawable.ic_face_black_48dp);
            // Opens the app's store listing. If no app on the device handles the store link,
            // StartActivity throws and a toast shows the not-installed message instead.
            this.feedback.Click += delegate (object sender, EventArgs e)
            {
                Android.Net.Uri uri = Android.Net.Uri.Parse("market://details?id=norritec.showme");
                Android.Content.Intent goToMarket = new Android.Content.Intent(Android.Content.Intent.ActionView, uri);
                try
                {
                    StartActivity(goToMarket);
                }
                catch (System.Exception)
                {
                    this.DisplayMessageDialog(Resource.String.AppNotInstalled);
                }
            };
            this.statusBar.AddView(this.feedback);

            Android.Widget.ImageView help = new Android.Widget.ImageView(this)
            {
                LayoutParameters = new Android.Widget.LinearLayout.LayoutParams((int)(22 * displayMetrics.Density), (int)(22 * displayMetrics.Density)),
            };
            help.SetPadding(0, 0, 2, 0);
            help.SetImageResource(Resource.Drawable.ic_help_outline_black_48dp);
            // Opens the help page in whatever app handles web links, with the same fallback toast
            // when no app does.
            help.Click += delegate (object sender, EventArgs e)
            {
                var uri = Android.Net.Uri.Parse("https://help.example/Home/Help");
                Android.Content.Intent intent = new Android.Content.Intent(Android.Content.Intent.ActionView, uri);
                try
                {
                    StartActivity(intent);
                }
                catch (System.Exception)
                {
                    this.DisplayMessageDialog(Resource.String.AppNotInstalled);
                }
            };
            statusBar.AddView(help);

            this.appshare = new Android.Widget.ImageView(this)
            {
                LayoutParameters = new Android.Widget.LinearLayout.LayoutParams((int)(22 * displayMetrics.Density), (int)(22 * displayMetrics.Density))
            };
            this.appshare.SetPadding(0, 0, 2, 0);
            this.appshare.SetImageResource(Resource.Drawable.ic_share_black_48dp);
            // Hands a link to the system share sheet through Xamarin.Essentials. The returned task
            // is not awaited, so the click handler returns at once.
            this.appshare.Click += delegate (object sender, EventArgs e)
            {
                ShareTextRequest request = new ShareTextRequest
                {
                    Uri = "https://play.google.com/store/apps/details?id=norritec.showme",
                    Title = "Link to Norritec Whiteboard for Android",
                    Subject = "Link to Norritec Whiteboard for Android - Try it out",
                };
                Xamarin.Essentials.Share.RequestAsync(request);
            };
            this.statusBar.AddView(this.appshare);
            
            // Countdown for the paid session, shown as mm:ss by UpdateCountdownTimer and as --:--
            // when no time is left. MatchParent width lets it take whatever space is left in the
            // status bar, which RemainingTextLayoutChange checks after each layout.
            this.remainingText = new Android.Widget.TextView(this)
            {
                TextSize = 16,
                Text = "--:--",
                Gravity = GravityFlags.Right,
                LayoutParameters = new ViewGroup.LayoutParams(Android.Widget.LinearLayout.LayoutParams.MatchParent, (int)(22 * displayMetrics.Density)),
            };
            this.remainingText.SetPadding(0, 0, 10, 0);
            this.remainingText.SetTextColor(this.StatusBarTextColor);
            this.remainingText.LayoutChange += RemainingTextLayoutChange;

            // Hide feedback and share if the space is too small to show remaining time text
            this.statusBar.AddView(remainingText);

            Android.Widget.LinearLayout HBox2 = new Android.Widget.LinearLayout(this)
            {
                LayoutParameters = new Android.Widget.LinearLayout.LayoutParams(Android.Widget.LinearLayout.LayoutParams.WrapContent, Android.Widget.LinearLayout.LayoutParams.WrapContent),
                Orientation = Android.Widget.Orientation.Horizontal
            };
            HBox2.SetBackgroundColor(this.BackgroundColor); 
            VBox.AddView(HBox2);

            // Create ToolLayout
            this.toolLayout = new Android.Widget.LinearLayout(this)
            {
                LayoutParameters = new Android.Widget.LinearLayout.LayoutParams(Android.Widget.LinearLayout.LayoutParams.WrapContent, Android.Widget.LinearLayout.LayoutParams.MatchParent),
                Orientation = Android.Widget.Orientation.Vertical
            };
            // InitUI fills toolLayout with the tool icons and records them in fields and in
            // toolUIObjects.
            this.InitUI(ref this.toolLayout, this, this.displayMetrics);

            // The ScrollView lets the tool column scroll when the screen is too short to show
            // every icon.
            ScrollView sv = new ScrollView(this);
            sv.SetBackgroundColor(this.BackgroundColor);
            sv.AddView(this.toolLayout);
            HBox2.AddView(sv);
            RelativeLayout drawingArea = new RelativeLayout(this); 
            HBox2.AddView(drawingArea);

            // The layers share one RelativeLayout and stack in the order they are added. The
            // background draws under the whiteboard, and the interactive layer lies on top, where
            // it receives touches.
            this.bl = new BackgroundLayer(this);
            drawingArea.AddView(bl);
            
            wl = new WhiteboardLayer(this);
            drawingArea.AddView(wl);

            this.il = new InteractiveLayer(this);
            drawingArea.AddView(il);
            
            // WhiteboardApp receives this activity as its IUserIO and calls back into the public
            // methods here. NewProject gives it an empty project before any file from the startup
            // intent is loaded.
            this.whiteboard = new Norritec.WhiteboardApp.WhiteboardApp(this);
            this.whiteboard.NewProject();
            this.whiteboard.SetDPIScaling(displayMetrics.Density);

            // Hook up operations between Interactive Layer, WhiteboardLayer, and WhiteboardApp
            this.il.OnDrawEvent += this.whiteboard.InteractiveLayerOnDraw;
            // Pointer input from the top layer goes to the engine, and each layer's draw event is
            // answered by the engine's matching draw method.
            this.il.OnPointerEvents += this.whiteboard.PointerEvents;

            wl.BackColor = Color.White;
            wl.OnDrawEvent += this.whiteboard.WhiteboardLayerOnDraw;

            this.bl.OnDrawEvent += this.whiteboard.BackgroundLayerOnDraw;

            SetContentView(VBox);
            
            // The engine raises this event when the text tool needs input, and GetTextForTextTool
            // answers it with a dialog.
            this.whiteboard.OnGetTextforTextToolEvent += this.GetTextForTextTool;
            this.whiteboard.ChangeTool(GraphicType.MultiLine);

            this.LoadUserApplicationSettings();

            // Shows the startup hints only when the stored hint version is not newer than this
            // build's and fewer than WhatsNewMsgCount launches have shown them. On a fresh install
            // the stored version is 0 and the count is 0, so 1 >= 0 and 0 < 3 both pass and the
            // count becomes 1; the new count is persisted on the next pause.
            if (CurrentWhatsNewVersion >= whatsNewVersion && whatsNewCount < WhatsNewMsgCount)
            {
                // RunOnUiThread() does not work here - presumably because the main activity has not completely started
                startupTimer = new System.Threading.Timer(TimerOnStartup, this, 2000, Timeout.Infinite);
                whatsNewCount++;
            }

            // Xamarin.Essentials needs this before the share button can use Share.RequestAsync.
            Xamarin.Essentials.Platform.Init(this, bundle);

            // The listener is created once here. Later actions get it back by casting AdListener,
            // then set their pending action.
            interstitialAd = new InterstitialAd(this);
            interstitialAd.AdUnitId = AdInterstitialId;
            interstitialAd.AdListener = new AdInterstitialListener(this);
            this.ShowAds();
            this.RequestNewInterstitial();

            TraceLog.WriteLineThr("Startup Intent is : " + this.Intent.Action);

            // When the activity was launched by opening a matching file, loads that file straight
            // into the new project; DoLoad reports any failure itself.
            if (Intent.Action == Android.Content.Intent.ActionView)
            {
                Android.Net.Uri data = Intent.Data;
                TraceLog.WriteLineThr("Startup Intent View is set. URI : " + data);

                if (data != null)
                {
                    DoLoad(data);
                }
            }

            // Every layout change of the whiteboard layer tells the engine that the window size
            // changed.
            wl.LayoutChange += WhiteboardLayerLayoutChange;
        }

        // Measures the text WW:WW, a wide sample in the countdown format, with the view's own
        // paint. If the sample is wider than the space the view received, the feedback and share
        // icons are hidden after a 200 ms delay, which frees status bar width for the countdown.
        private void RemainingTextLayoutChange(object sender, View.LayoutChangeEventArgs e)
        {
            Android.Text.TextPaint p = remainingText.Paint;
            Android.Graphics.Rect bounds = new Android.Graphics.Rect();
            String exampleText = "WW:WW";
            p.GetTextBounds(exampleText, 0, exampleText.Length, bounds);

            if (bounds.Width() > remainingText.Width)
                remainingText.PostDelayed(new Action(() =>
                {
                    this.feedback.Visibility = ViewStates.Gone;
                    this.appshare.Visibility = ViewStates.Gone;
                }), 200);
        }

        // Runs on a timer thread two seconds after startup and places four hint messages on the
        // page, at dp positions scaled by the screen density.
        private void TimerOnStartup(Object state)
        {
            this.whiteboard.ShowMessageOnPage(100 * displayMetrics.Density, 50 * displayMetrics.Density, "Click the smiley face to rate this app. It's quick and easy!", 7, 12);
            this.whiteboard.ShowMessageOnPage(40 * displayMetrics.Density, 250 * displayMetrics.Density, "New! Stroke to Vector Tool. Draw Lines, Rectangle, Ellipse and Triangles freehand.", 8, 12);
            this.whiteboard.ShowMessageOnPage(40 * displayMetrics.Density, 350 * displayMetrics.Density, "Rectangle, Circle and Triangle can now be rotated.", 9, 12);
            this.whiteboard.ShowMessageOnPage(40 * displayMetrics.Density, 450 * displayMetrics.Density, "Text can now be resized using the handles.", 10, 12);
        }

        #endregion

        #region UI Buttons

        // Makes a toolbar icon whose view id is also the command number read by ItemClick. An id
        // of 0 gets no click handler, so the small overlay icons stacked on the picture and
        // thickness cells stay passive.
        View CreateIcon(int iconResourceID, int toolID)
        {
            ImageView iv = new ImageView(this)
            {
                LayoutParameters = new Android.Widget.LinearLayout.LayoutParams(Android.Widget.LinearLayout.LayoutParams.WrapContent, Android.Widget.LinearLayout.LayoutParams.WrapContent),
                Id = toolID
            };
            iv.SetImageResource(iconResourceID);

            if (toolID != 0) iv.Click += delegate (object sender, EventArgs e)
            {
                this.ItemClick(iv);
            };

            return iv;
        }

        // The activity declares orientation and screen size changes itself, so Android calls this
        // method instead of recreating the activity, and the whiteboard state survives rotation.
        // Landscape restores the feedback and share icons and widens the user name, while portrait
        // narrows the name to 100 dp. Both cases redraw the interactive layer and tell the engine
        // the size changed.
        public override void OnConfigurationChanged(Android.Content.Res.Configuration newConfig)
        {
            base.OnConfigurationChanged(newConfig);
            if (newConfig.Orientation == Android.Content.Res.Orientation.Landscape)
            {
                feedback.Visibility = ViewStates.Visible;
                appshare.Visibility = ViewStates.Visible;

                userList.SetWidth((int)(200 * displayMetrics.Density));
                il.Invalidate();
                if (this.whiteboard != null)
                {
                    this.whiteboard.WindowSizeChanged();
                }
            }
            else if (newConfig.Orientation == Android.Content.Res.Orientation.Portrait)
            {
                userList.SetWidth((int)(100 * displayMetrics.Density));
                il.Invalidate();
                if (this.whiteboard != null)
                {
                    this.whiteboard.WindowSizeChanged();
                }
            }
        }

        // Handles results from the pickers started with ImageChosenId, LoadFileChosenId and
        // SaveFileChosenId. Each branch requires Result.Ok and a non-null intent, and a null data
        // Uri is logged and ends the method.
        protected override void OnActivityResult(int requestCode, Result resultCode, Android.Content.Intent data)
        {
            if (requestCode == ImageChosenId && resultCode == Result.Ok && data != null)
            {
                Android.Net.Uri uri = data.Data;

                if (uri == null)
                {
                    TraceLog.WriteLineThr("The Intent.Data Uri is null.");
                    return;
                }

                try
                {
                    // Reads the whole chosen image into memory and passes the bytes to the engine
                    // as the page background. Any exception while opening or reading shows the
                    // permission message on the page.
                    System.IO.Stream inputStream = this.ContentResolver.OpenInputStream(uri);
                    
                    if (inputStream == null)
                    {
                        TraceLog.WriteLineThr("ContentResolver could not open the Stream.");
                        return;
                    }

                    using (inputStream)
                    using (var ms = new MemoryStream())
                    {
                        inputStream.CopyTo(ms);
                        whiteboard.SetBackgroundFileBytes(ms.ToArray());
                    }
                }
                catch (System.Exception)
                {
                    whiteboard.ShowMessageOnPage("Can not open file. Check permissions for this app.");
                }
            }

            if (requestCode == LoadFileChosenId && resultCode == Result.Ok && data != null)
            {
                Android.Net.Uri uri = data.Data;

                if (uri == null)
                {
                    TraceLog.WriteLineThr("The Intent.Data Uri is null.");
                    return;
                }

                DoLoad(uri);
            }

            if (requestCode == SaveFileChosenId && resultCode == Result.Ok && data != null)
            {
                Android.Net.Uri uri = data.Data;

                if (uri == null)
                {
                    TraceLog.WriteLineThr("The Intent.Data Uri is null.");
                    return;
                }

                try
                {
                    TraceLog.WriteLineThr("URI : " + uri.ToString());

                    string path = uri.Path;
                    Java.IO.File f = new Java.IO.File(path);

                    // Writes through the content resolver's stream for the chosen document,
                    // buffered and wrapped as a .NET Stream for whiteboard.Save.
                    System.IO.Stream outputStream = new AndroidOutputStream(new Java.IO.BufferedOutputStream(this.ContentResolver.OpenOutputStream(uri)));

                    if (outputStream == null)
                    {
                        TraceLog.WriteLineThr("ContentResolver could not create the Stream.");
                        return;
                    }

                    try
                    {
                        whiteboard.Save(outputStream);
                        // Remembers the saved document's display name, which becomes the suggested
                        // name for the next save and the default export name.
                        this.saveFilename = Norritec.Shared.AndroidUtilites.AndroidUtilites.GetFileName(this, uri);
                        this.DisplayMessageDialog("File saved");
                        outputStream.Close();
                    }
                    catch (System.Exception e)
                    {
                        TraceLog.WriteLineThr("Exception in saving file: " + e.Message);
                        whiteboard.ShowMessageOnPage("Can not save file. Check permissions for this app and storage space");
                    }

                }
                catch (System.Exception e)
                {
                    TraceLog.WriteLineThr("Exception in saving file: " + e.Message);
                    whiteboard.ShowMessageOnPage("Can not open file. Check permissions for this app.");
                }
            }
            else
            {
                InAppBillingImplementation.HandleActivityResult(requestCode, resultCode, data);
            }
        }

        // Loads a whiteboard project from a content or file Uri. A false return from Load is
        // turned into an exception, so a bad file and a read error take the same path: the stream
        // is closed, the engine starts a fresh project so nothing half-loaded stays on screen, and
        // a message explains the failure. Failing to open the stream at all shows the shorter
        // permission message.
        protected void DoLoad(Android.Net.Uri uri)
        {
            try
            {
                System.IO.Stream inputStream = this.ContentResolver.OpenInputStream(uri); 
                
                if (inputStream == null)
                {
                    TraceLog.WriteLineThr("ContentResolver could not open Stream.");
                    return;
                }

                try
                {
                    if (!whiteboard.Load(inputStream))
                        throw new System.IO.InvalidDataException("no whiteboard project in the file");
                    this.DisplayMessageDialog("File loaded");
                    inputStream.Close();

                }
                catch (System.Exception e)
                {
                    TraceLog.WriteLineThr("Exception in loading file: " + e.Message);
                    inputStream.Close();
                    whiteboard.NewProject();
                    whiteboard.ShowMessageOnPage("Can not open file. Check permissions for this app, and make sure it's a Norritec Whiteboard file");
                }
            }
            catch (System.Exception)
            {
                whiteboard.ShowMessageOnPage("Can not open file. Check permissions for this app.");
            }
        }
        #endregion

        #region Android Lifecycle

        // Settings, including the hint count, are written on every pause so they persist even if
        // the process ends afterwards. The banner ad is paused along with the activity.
        protected override void OnPause()
        {
            base.OnPause();
            this.SaveUserApplicationSettings();
            if (this.adView != null)
            {
                this.adView.Pause();
            }
        }

        protected override void OnResume()
        {
            base.OnResume();
            if (this.adView != null)
            {
                this.adView.Resume();
            }

            // Requests a new interstitial on resume whenever none is loaded, so actions gated on
            // an ad can show one again.
            if (!interstitialAd.IsLoaded)
            {
                this.RequestNewInterstitial();
            }

        }

        protected override void OnDestroy()
        {
            base.OnDestroy();

            if (this.adView != null)
            {
                this.adView.Destroy();
            }
        }
        #endregion

        // Writes the settings held by the engine, plus the hint state, to the default shared
        // preferences. The stored hint version is always this build's CurrentWhatsNewVersion.
        // Apply commits in the background without blocking the UI thread.
        private void SaveUserApplicationSettings()
        {
            ISharedPreferencesEditor preferencesEditor = PreferenceManager.GetDefaultSharedPreferences(WhiteboardActivity.wa).Edit();
            preferencesEditor.PutInt(AppSettingsVersion, 1);
            preferencesEditor.PutBoolean(AppSettingsSnapToGrid, whiteboard.settings.snapToGrid);
            preferencesEditor.PutBoolean(AppSettingsShowGridLines, whiteboard.settings.showGridLines);
            preferencesEditor.PutString(AppSettingsLoginID, whiteboard.settings.loginID);
            preferencesEditor.PutString(AppSettingsUserName, whiteboard.settings.userName);
            preferencesEditor.PutInt(AppSettingsWhatsNewVersion, CurrentWhatsNewVersion);
            preferencesEditor.PutInt(AppSettingsWhatsNewCount, whatsNewCount);
            preferencesEditor.PutString(AppSettingsDeviceID, whiteboard.settings.deviceID);
            preferencesEditor.Apply();
        }

        // Restores settings into the engine, using the engine's current values as defaults so
        // missing keys leave them unchanged. The hint version and count default to 0.
        // SettingsChanged then lets the engine react to the restored values.
        private void LoadUserApplicationSettings()
        {
            ISharedPreferences preferences = PreferenceManager.GetDefaultSharedPreferences(WhiteboardActivity.wa);
            preferences.GetInt(AppSettingsVersion, 1);

            whiteboard.settings.snapToGrid = preferences.GetBoolean(AppSettingsSnapToGrid, whiteboard.settings.snapToGrid);
            whiteboard.settings.showGridLines = preferences.GetBoolean(AppSettingsShowGridLines, whiteboard.settings.showGridLines);
            whiteboard.settings.loginID = preferences.GetString(AppSettingsLoginID, whiteboard.settings.loginID);
            whiteboard.settings.userName = preferences.GetString(AppSettingsUserName, whiteboard.settings.userName);
            whatsNewVersion = preferences.GetInt(AppSettingsWhatsNewVersion, 0);
            whatsNewCount = preferences.GetInt(AppSettingsWhatsNewCount, 0);

            // deviceID is a special setting that we want generated programmatically if the key does not exist.
            if (preferences.Contains(AppSettingsDeviceID))
            {
                whiteboard.settings.deviceID = preferences.GetString(AppSettingsDeviceID, "");
            }
            else
            {
                // A new GUID is generated only when no id was stored. SaveUserApplicationSettings
                // persists it on the next pause, and later launches read back the same id.
                whiteboard.settings.deviceID = Guid.NewGuid().ToString();
            }

            whiteboard.SettingsChanged();
        }

        // Builds the tool column from top to bottom. Each icon's id is its ItemClick command, and
        // the order here sets the toolLayout child indexes that the popup dialogs use for
        // positioning.
        private void InitUI(ref Android.Widget.LinearLayout toolLayout, Context context, DisplayMetrics metrics)
        {
            toolLayout.SetBackgroundColor(this.BackgroundColor);
            
            // Connection Layer
            RelativeLayout connectionLayer = new RelativeLayout(context);

            connectionView = (ImageView)CreateIcon(Resource.Drawable.ic_wifi_black_48dp, 1);
            connectionLayer.AddView(connectionView);

            // Small white square at 40% opacity, pinned to the bottom right of the connection icon
            // as a backdrop for the member count. It and the count stay invisible until
            // UpdateUserList shows them while connected.
            backgroundForUserCount = new RelativeLayout(context)
            {
                LayoutParameters = new RelativeLayout.LayoutParams(20, 20),
                Alpha = 0.4f,
                Visibility = ViewStates.Invisible
            };
            RelativeLayout.LayoutParams pos = new RelativeLayout.LayoutParams((int)(16 * metrics.Density), (int)(16 * metrics.Density));
            pos.AddRule(LayoutRules.AlignParentBottom);
            pos.AddRule(LayoutRules.AlignParentRight);
            backgroundForUserCount.LayoutParameters = pos;
            backgroundForUserCount.SetBackgroundColor(Color.White);
            connectionLayer.AddView(backgroundForUserCount);

            userCount = new TextView(context)
            {
                LayoutParameters = new Android.Widget.LinearLayout.LayoutParams(Android.Widget.LinearLayout.LayoutParams.MatchParent, Android.Widget.LinearLayout.LayoutParams.MatchParent),
                Gravity = GravityFlags.Right | GravityFlags.Bottom,
                TextSize = 12,
                Text = "0",
                Visibility = ViewStates.Invisible,
                TextAlignment = TextAlignment.ViewEnd
            };
            userCount.SetTextColor(Color.Black);
            connectionLayer.AddView(userCount);
            toolLayout.AddView(connectionLayer);

            loadSaveView = (ImageView)CreateIcon(Resource.Drawable.ic_import_export_black_48dp, 16);
            toolLayout.AddView(loadSaveView);

            clearPageView = (ImageView)CreateIcon(Resource.Drawable.ic_clear_black_48dp, 2);
            toolLayout.AddView(clearPageView);

            editPictureView = new RelativeLayout(context);
            editPictureViewImage = (ImageView)CreateIcon(Resource.Drawable.ic_star_border_black_48dp, 3);
            editPictureView.AddView(editPictureViewImage);
            editPictureView.AddView(CreateIcon(Resource.Drawable.ic_color_lens_black_48dp, 0));
            toolLayout.AddView(editPictureView);

            penRequestView = (ImageView)CreateIcon(Resource.Drawable.ic_star_black_48dp, 4);
            toolLayout.AddView(penRequestView);

            pathToolView = new RelativeLayout(context);
            pathToolView.AddView(CreateIcon(Resource.Drawable.ic_timeline_black_48dp, 5));
            toolLayout.AddView(pathToolView);

            path2ObjectToolView = new RelativeLayout(context);
            path2ObjectToolView.AddView(CreateIcon(Resource.Drawable.ic_gesture_black_48dp, 17));
            toolLayout.AddView(path2ObjectToolView);

            lineToolView = new RelativeLayout(context);
            lineToolView.AddView(CreateIcon(Resource.Drawable.ic_remove_black_48dp, 6));
            toolLayout.AddView(lineToolView);

            ellipseToolView = new RelativeLayout(context);
            ellipseToolView.AddView(CreateIcon(Resource.Drawable.ic_panorama_fish_eye_black_48dp, 7));
            toolLayout.AddView(ellipseToolView);

            rectangleToolView = new RelativeLayout(context);
            rectangleToolView.AddView(CreateIcon(Resource.Drawable.ic_crop_square_black_48dp, 8));
            toolLayout.AddView(rectangleToolView);

            textToolView = new RelativeLayout(context);
            textToolView.AddView(CreateIcon(Resource.Drawable.ic_format_size_black_48dp, 9));
            toolLayout.AddView(textToolView);

            colorToolView = new RelativeLayout(context);
            colorRectViewImage = new ImageView(context);
            RelativeLayout.LayoutParams center = new RelativeLayout.LayoutParams(Android.Widget.LinearLayout.LayoutParams.WrapContent, Android.Widget.LinearLayout.LayoutParams.WrapContent);
            center.AddRule(LayoutRules.CenterInParent);
            colorRectViewImage.LayoutParameters = center;
            // The swatch starts as opaque blue and changes when the engine reports a color through
            // SetColorToolRect.
            colorRectViewImage.SetImageBitmap(this.CreateColorBitmapIcon(Color.Blue.ToArgb()));
            colorToolView.AddView(colorRectViewImage);

            // Outline frame drawn over the swatch. The palette icon added after it is the
            // clickable part of the color cell.
            ImageView swatchFrame = new Android.Widget.ImageView(this)
            {
                LayoutParameters = new LinearLayout.LayoutParams(LinearLayout.LayoutParams.WrapContent, LinearLayout.LayoutParams.WrapContent),
            };
            center.AddRule(LayoutRules.CenterInParent);
            swatchFrame.SetImageResource(Resource.Drawable.ic_check_box_outline_blank_black_36dp);
            colorToolView.AddView(swatchFrame);

            View paletteIcon = CreateIcon(Resource.Drawable.ic_color_lens_black_48dp, 10);
            colorToolView.AddView(paletteIcon);
            toolLayout.AddView(colorToolView);

            thicknessToolView = new RelativeLayout(context);
            thicknessToolViewImage = (ImageView)CreateIcon(Resource.Drawable.ic_brush_black_48dp2, 12);
            thicknessToolView.AddView(thicknessToolViewImage);
            thicknessToolView.AddView(CreateIcon(Resource.Drawable.ic_color_lens_black_48dp, 0));
            toolLayout.AddView(thicknessToolView);

            panZoomView = new RelativeLayout(context);
            panZoomView.AddView(CreateIcon(Resource.Drawable.ic_explore_black_48dp, 13));
            toolLayout.AddView(panZoomView);

            undoView = (ImageView)CreateIcon(Resource.Drawable.ic_undo_black_48dp, 14);
            toolLayout.AddView(undoView);

            settingsView = (ImageView)CreateIcon(Resource.Drawable.ic_settings_black_48dp, 15);
            toolLayout.AddView(settingsView);


            // Only these seven tools get a highlighted cell in ChooseTool; other tool types have
            // no entry and are skipped there.
            this.toolUIObjects = new Dictionary<GraphicType, RelativeLayout>
            {
                {GraphicType.MultiLine, pathToolView}, {GraphicType.FreehandToObject, path2ObjectToolView},
                {GraphicType.Line, lineToolView}, {GraphicType.Rectangle, rectangleToolView}, {GraphicType.Ellipse, ellipseToolView},
                {GraphicType.Text, textToolView}, {GraphicType.Pan, panZoomView},
            };
        }

        // Dispatches toolbar taps by the view id set in CreateIcon. Every tap is dropped while the
        // engine is connecting, and an id with no case does nothing.
        public void ItemClick(View v)
        {
            if (this.whiteboard.ConnectionState == CustomerConnectionState.Connecting) return;

            switch (v.Id)
            {
                case 1:
                    this.ConnectionPressed();
                    break;
                case 16:
                    this.LoadSavePressed();
                    break;
                case 2:
                    this.ClearPagePressed();
                    break;
                case 3:
                    this.EditPicturePressed();
                    break;
                case 4:
                    whiteboard.PenRequest();
                    break;
                case 5:
                    whiteboard.ChangeTool(GraphicType.MultiLine);
                    break;
                case 6:
                    whiteboard.ChangeTool(GraphicType.Line);
                    break;
                case 7:
                    whiteboard.ChangeTool(GraphicType.Ellipse);
                    break;
                case 8:
                    whiteboard.ChangeTool(GraphicType.Rectangle);
                    break;
                case 9:
                    whiteboard.ChangeTool(GraphicType.Text);
                    break;
                case 10:
                    this.ColorPressed();
                    break;
                case 17:
                    whiteboard.ChangeTool(GraphicType.FreehandToObject);
                    break;
                case 12:
                    this.LineThicknessPressed();
                    break;
                case 13:
                    whiteboard.ChangeTool(GraphicType.Pan);
                    break;
                case 14:
                    whiteboard.Undo();
                    break;
                case 15:
                    this.SettingsDlg();
                    break;
            }
        }

        // Restores full opacity on the tool cells. Opacity is only a visual cue; ItemClick and the
        // individual handlers decide what actually runs. The change is posted to the UI thread so
        // the engine can call this from another thread.
        public void EnableTools()
        {
            try
            {
                this.RunOnUiThread(() =>
                {
                    clearPageView.Alpha = 1f;
                    editPictureView.Alpha = 1f;
                    lineToolView.Alpha = 1f;
                    pathToolView.Alpha = 1f;
                    path2ObjectToolView.Alpha = 1f;
                    ellipseToolView.Alpha = 1f;
                    rectangleToolView.Alpha = 1f;
                    textToolView.Alpha = 1f;
                    colorToolView.Alpha = 1f;
                    thicknessToolView.Alpha = 1f;
                    undoView.Alpha = 1f;
                });
            }
            catch (System.Exception ve)
            {
                System.Console.Write("Exception in EnableTools(): {0}", ve.Message);
            }
        }

        // Dims the tool cells to half opacity while connecting; the undo icon stays fully opaque.
        public void DisableTools()
        {
            try
            {
                this.RunOnUiThread(() =>
                {
                    clearPageView.Alpha = 0.5f;
                    editPictureView.Alpha = 0.5f;
                    lineToolView.Alpha = 0.5f;
                    pathToolView.Alpha = 0.5f;
                    path2ObjectToolView.Alpha = 0.5f;
                    ellipseToolView.Alpha = 0.5f;
                    rectangleToolView.Alpha = 0.5f;
                    textToolView.Alpha = 0.5f;
                    colorToolView.Alpha = 0.5f;
                    thicknessToolView.Alpha = 0.5f;
                    undoView.Alpha = 1f;
                });
            }
            catch (System.Exception ve)
            {
                System.Console.Write("Exception in DisableTools(): {0}", ve.Message);
            }
        }

        // Dims the background image cell for non-organizers. This matches the check in
        // EditPicturePressed that ignores their taps.
        public void SetBackgroundImageIconState()
        {
            try
            {
                this.RunOnUiThread(() =>
                {
                    if (this.whiteboard.IsOrganizer)
                    {
                        editPictureView.Alpha = 1f;
                    }
                    else
                    {
                        editPictureView.Alpha = 0.5f;
                    }
                });
            }
            catch (System.Exception ve)
            {
                System.Console.Write("Exception in SetBackgroundImageIconState(): {0}", ve.Message);
            }
        }

        // Shows the pen state on the pen request icon: 0 uses the account icon, 1 the full star,
        // and any other value the half star.
        public void ShowPenRequest(int state)
        {
            try
            {
                this.RunOnUiThread(() =>
                {
                    if (state == 0) // down
                    {
                        this.penRequestView.SetImageResource(Resource.Drawable.ic_account_circle_black_48dp);
                    }
                    else if (state == 1) // up
                    {
                        this.penRequestView.SetImageResource(Resource.Drawable.ic_star_black_48dp);
                    }
                    else // requested
                    {
                        this.penRequestView.SetImageResource(Resource.Drawable.ic_star_half_black_48dp);
                    }
                });
            }
            catch (System.Exception e)
            {
                System.Console.Write("Exception in ShowPenRequest: " + e.Message);
            }
        }

        // Updates the toolbar for a tool change reported by the engine. If the old and new tool
        // are the same, it returns at once. Otherwise the interactive layer enters pan and zoom
        // mode only for the Pan tool, and the highlight moves from the old tool's cell to the new
        // one's wherever toolUIObjects has entries.
        public void ChooseTool(GraphicType newTool, GraphicType oldTool)
        {
            if(newTool == oldTool)
            {
                return;
            }
            try
            {
                this.RunOnUiThread(() =>
                {
                    if (newTool == GraphicType.Pan)
                    {
                        this.il.SetPanAndZoomMode(true);
                    }
                    else
                    {
                        this.il.SetPanAndZoomMode(false);
                    }
                    RelativeLayout toolView;

                    if (toolUIObjects.TryGetValue(newTool, out toolView))
                    {
                        toolView.SetBackgroundColor(SelectedBrush);
                    }
                    if (toolUIObjects.TryGetValue(oldTool, out toolView))
                    {
                        toolView.SetBackgroundColor(DeselectedBrush);
                    }
                });
            }
            catch (System.Exception ve)
            {
                System.Console.Write("Exception in ChooseTool({0}, {1}): {2}", newTool, oldTool, ve.Message);
            }
        }
        #region Layer Updating

        public void ClearLayer(int layer)
        {
            switch (layer)
            {
                case 1:
                    break;

                case 2:
                    break;

                case 3:
                    break;

                case 4:
                    break;
            }
        }

        // Used to mark the specified layer for re-drawing
        public void RedrawLayer(int layer)
        {
            // Layers are bit flags, so marks accumulate. Two calls with different layers before
            // ExecuteRedraw redraw both layers, and marking the same layer twice redraws it only
            // once.
            LayersToRedraw |= layer;
        }

        public void ExecuteRedraw()
        {
            ExecuteRedrawStatic();
        }

        // Acts on the marks collected by RedrawLayer, then clears them. The interactive layer is
        // only invalidated with PostInvalidate, which works from any thread and redraws later; the
        // whiteboard and background layers have OnDraw called directly. It works through the
        // static wa and wl, so it affects the most recently created activity.
        public static void ExecuteRedrawStatic()
        {
            if ((LayersToRedraw & DisplayLayer.InteractiveGraphics) != 0)
            {
                wa.il.PostInvalidate();
            }
            if ((LayersToRedraw & DisplayLayer.Whiteboard) != 0)
            {
                wl.OnDraw();
            }
            if ((LayersToRedraw & DisplayLayer.Background) != 0)
            {
                wa.bl.OnDraw();
            }

            LayersToRedraw = 0;
        }
        #endregion

        #region User Interactions
       
        private void CloseSession()
        {
            this.whiteboard.Disconnect_CloseSession();
        }
        // Decides what the connection icon does. With no network it shows a toast, and a connect
        // or disconnect already underway is ignored. An active session asks before closing, and
        // remaining paid time offers to use or drop that time. Otherwise the create-or-join choice
        // appears.
        private void ConnectionPressed()
        {
            if (!Norritec.Shared.AndroidUtilites.AndroidUtilites.IsNetworkAvailable(this))
            {
                this.DisplayMessageDialog("Network not available. Check your Wifi or Data Setting.");
                return;
            }
            else if ((this.whiteboard.ConnectionState == CustomerConnectionState.Connecting) || (this.whiteboard.ConnectionState == CustomerConnectionState.Disconnecting))
            {
                return;
            }
            else if (this.whiteboard.ConnectionState == CustomerConnectionState.Connected)
            {
                this.DisplayYesNoDialog("Do you really want to close your active session?", CloseSession);
                return;
            }
            else if(this.whiteboard.IsInPaidSession(false))
            {
                this.DisplayChoicesDialog("Do you wish to use your remaining time to Create a session? Press 'Cancel remaining time' to join a session",
                    new string[] { "Use remaining time", "Cancel remaining time" }, onConnectionPressedChoiceClicked);
            }
            else
            {
                this.ConnectionDlg(false);
            }
        }
        // The choice index follows the order of the strings in ConnectionPressed: 0 uses the
        // remaining time, and 1 cancels it and joins.
        private void onConnectionPressedChoiceClicked(int choice)
        {
            if(choice == 0)
            {
                this.ConnectYesPressedToUseRemaingTime();
            }
            else if (choice == 1)
            {
                this.ConnectNoPressedJoinSession();
            }
        }
        // Closes any session and cancels the paid time, then goes straight to the join dialog
        // without offering to create a session.
        internal void ConnectNoPressedJoinSession()
        {
            CloseSession();
            this.whiteboard.CancelCurrentPaidSession();
            this.ConnectionDlg(true);
        }
        // Closes the current session. If the paid session is still active afterwards, it starts
        // the purchase flow with an empty user name and product.
        internal void ConnectYesPressedToUseRemaingTime()
        {
            CloseSession();

            if (this.whiteboard.IsInPaidSession(false))
            {
                this.whiteboard.PurchaseConsumableItem("", "");
            }

        }


        // Reflects the engine's connection state on the UI thread. Not connected and connected
        // both stop the progress animation, re-enable the tools and accept input again. Connecting
        // shows a progress indicator, dims the tools and makes the interactive layer ignore input.
        // Any other state leaves the UI as it is.
        public void ShowConnectionState()
        {
            switch (this.whiteboard.ConnectionState)
            {
                case CustomerConnectionState.NotConnected:
                    this.RunOnUiThread(() =>
                    {
                        this.connectionView.SetImageResource(Resource.Drawable.ic_wifi_black_48dp);
                        this.connectedText.Text = "Not Connected";
                        this.UpdateUserList(0);

                        this.whiteboard.StopAnimation();
                        this.EnableTools();
                        this.il.IgnoreUserInput(false);
                    });
                    break;
                case CustomerConnectionState.Connecting:
                    this.RunOnUiThread(() =>
                    {
                        this.connectedText.Text = "Connecting...";

                        this.whiteboard.ShowProgressIndicator("Connecting...", (1.4f));
                        this.DisableTools();
                        this.il.IgnoreUserInput(true);
                    });
                    break;
                case CustomerConnectionState.Connected:
                    this.RunOnUiThread(() =>
                    {
                        this.connectionView.SetImageResource(Resource.Drawable.ic_perm_scan_wifi_black_36dp);
                        // Shows the session id as the engine's readable form of the participant
                        // key.
                        this.connectedText.Text = "SID: " + this.whiteboard.UserReadableParticipantKey(this.whiteboard.sessInfo.ParticipantKey);
                        
                        this.whiteboard.StopAnimation();
                        this.EnableTools();
                        this.il.IgnoreUserInput(false);
                    });
                    break;
            }
        }

        // Draws a new swatch from a packed ARGB value. The uint is cast to int, which keeps the
        // bit pattern, before CreateColorBitmapIcon splits it into channels.
        public void SetColorToolRect(uint color)
        {
            this.RunOnUiThread(() =>
            {
                this.colorRectViewImage.SetImageBitmap(this.CreateColorBitmapIcon((int)color));
            });
        }

        // Picks the drawable whose resource id is thicknessIndex above the base brush icon. This
        // works only while the thickness icons have consecutive ids in index order; index 0 shows
        // the base icon.
        public void SetWidthToolRect(int thicknessIndex)
        {
            this.RunOnUiThread(() =>
            {
                this.thicknessToolViewImage.SetImageResource(Resource.Drawable.ic_brush_black_48dp2 + thicknessIndex);
            });
        }

        // Asks the user for the text tool's string and font size, prefilled from the event. OK
        // converts the size with Convert.ToInt32. On a conversion error the size field resets to
        // the original value and the dialog stays open; otherwise the keyboard closes, the dialog
        // is dismissed and the text goes to the engine. Cancel returns nothing.
        private void GetTextForTextTool(object sender, TextEventArgs e)
        {
            // custom dialog
            Dialog dialog = new Dialog(this);
            dialog.RequestWindowFeature((int)WindowFeatures.NoTitle);
            dialog.SetContentView(Resource.Layout.customTextDialog);

            Button cancelButton = (Button)dialog.FindViewById(Resource.Id.cancelTextBtn);
            cancelButton.Click += delegate (object s, EventArgs arg)
            {
                dialog.Dismiss();
            };

            EditText text = (EditText)dialog.FindViewById(Resource.Id.txtText);
            text.Text = e.text;
            EditText fontSize = (EditText)dialog.FindViewById(Resource.Id.txtFontSize);
            fontSize.Text = e.fontSize.ToString();

            Button okButton = (Button)dialog.FindViewById(Resource.Id.okTextBtn);
            okButton.Click += delegate (object s, EventArgs arg)
            {
                if (whiteboard != null)
                {
                    int fs = 0;
                    try
                    {
                        fs = System.Convert.ToInt32(fontSize.Text);
                        this.CloseAndroidKeyboard(dialog);
                        dialog.Dismiss();

                        this.whiteboard.TextReadyForTextTool(text.Text, fs);
                    }
                    catch (System.Exception)
                    {
                        fontSize.Text = e.fontSize.ToString();
                    }
                }
            };
            dialog.Show();
        }

        #region Load/Save Picture

        // Shows a small popup with open, save and export icons beside the tool column. Each icon
        // dismisses the popup before starting its action.
        private async void LoadSavePressed()
        {
            Dialog dialog = new Dialog(this);
            dialog.RequestWindowFeature((int)WindowFeatures.NoTitle);
            Android.Widget.LinearLayout layout = new Android.Widget.LinearLayout(ApplicationContext)
            {
                LayoutParameters = new Android.Widget.LinearLayout.LayoutParams(Android.Widget.LinearLayout.LayoutParams.WrapContent, Android.Widget.LinearLayout.LayoutParams.WrapContent),
                Orientation = Android.Widget.Orientation.Horizontal
            };
            layout.SetBackgroundColor(Color.Rgb(193, 193, 193));

            Android.Widget.ImageView open = new Android.Widget.ImageView(this)
            {
                LayoutParameters = new Android.Widget.LinearLayout.LayoutParams(Android.Widget.LinearLayout.LayoutParams.WrapContent, Android.Widget.LinearLayout.LayoutParams.WrapContent)
            };
            open.SetImageResource(Resource.Drawable.ic_folder_open_black_48dp);
            open.SetPadding(
                (int)(8 * displayMetrics.Density),
                (int)(8 * displayMetrics.Density),
                (int)(8 * displayMetrics.Density),
                (int)(8 * displayMetrics.Density)
            );
            open.Click += delegate (object sender, EventArgs ea)
            {
                dialog.Dismiss();
                this.LoadPressed();
            };

            layout.AddView(open);

            Android.Widget.ImageView save = new Android.Widget.ImageView(this)
            {
                LayoutParameters = new Android.Widget.LinearLayout.LayoutParams(Android.Widget.LinearLayout.LayoutParams.WrapContent, Android.Widget.LinearLayout.LayoutParams.WrapContent)
            };
            save.SetImageResource(Resource.Drawable.ic_save_black_48dp);
            save.SetPadding(
                (int)(8 * displayMetrics.Density),
                (int)(8 * displayMetrics.Density),
                (int)(8 * displayMetrics.Density),
                (int)(8 * displayMetrics.Density)
            );
            save.Click += delegate (object sender, EventArgs ea)
            {
                dialog.Dismiss();
                this.SavePressed();
            };

            layout.AddView(save);

            Android.Widget.ImageView export = new Android.Widget.ImageView(this)
            {
                LayoutParameters = new Android.Widget.LinearLayout.LayoutParams(Android.Widget.LinearLayout.LayoutParams.WrapContent, Android.Widget.LinearLayout.LayoutParams.WrapContent)
            };
            export.SetImageResource(Resource.Drawable.ic_image_black_48dp);
            export.SetPadding(
                (int)(8 * displayMetrics.Density),
                (int)(8 * displayMetrics.Density),
                (int)(8 * displayMetrics.Density),
                (int)(8 * displayMetrics.Density)
            );
            export.Click += delegate (object sender, EventArgs ea)
            {
                dialog.Dismiss();
                this.ExportPressed();
            };

            layout.AddView(export);

            dialog.SetContentView(layout);
            // Places the popup from the top left: X at the tool column's width, and Y 60 pixels
            // below the screen position of the column's first child. The 800 pixel width is set
            // after Show.
            WindowManagerLayoutParams wmlp = dialog.Window.Attributes;
            wmlp.Gravity = GravityFlags.Top | GravityFlags.Left;
            wmlp.X = this.toolLayout.Width;

            int[] location = new int[2];
            this.toolLayout.GetChildAt(0).GetLocationOnScreen(location);
            wmlp.Y = location[1] + 60;

            dialog.Show();
            dialog.Window.SetLayout(800, WindowManagerLayoutParams.WrapContent);
        }
        // Checks read permission first. If it is missing, a permission request starts and the load
        // stops here, so the user has to tap open again after granting it. With an interstitial
        // loaded, the picker opens when the ad closes; otherwise a new ad is requested and the
        // picker opens at once.
        private void LoadPressed()
        {
            if (!CheckAppReadExternalStoragePermissions())
            {
                DisplayMessageDialog(Resources.GetString(Resource.String.AppNeedsStoragePermissionLOAD));
                return;
            }

            // see _LoadPressed() for actual implementation
            if (interstitialAd.IsLoaded)
            {
                TraceLog.WriteLineThr("Interstitial Ad is loaded  ****** ");
                ((AdInterstitialListener)(interstitialAd.AdListener)).SetAction(_LoadPressed);
                interstitialAd.Show();
            }
            else
            {
                TraceLog.WriteLineThr("Interstitial Ad is NOT NOT loaded ****");
                RequestNewInterstitial();
                _LoadPressed();
            }
        }

        // Opens the system document picker for any file type. The chosen Uri comes back in
        // OnActivityResult under LoadFileChosenId and is loaded by DoLoad.
        private void _LoadPressed()
        {
            Android.Content.Intent request = new Android.Content.Intent();
            request.SetType("*/*");
            request.AddCategory(Android.Content.Intent.CategoryOpenable);
            request.SetAction(Android.Content.Intent.ActionOpenDocument);

            try
            {
                StartActivityForResult(
                    Android.Content.Intent.CreateChooser(request, "Select Norritec File"), LoadFileChosenId);
            } catch(System.Exception)
            {
                this.DisplayMessageDialog(Resource.String.AppNotInstalled);
            }
        }

        // Starts the create-document picker with a suggested name. An empty saveFilename gives
        // whiteboard.mbw, and a name without a dot gets .mbw appended, so lesson becomes
        // lesson.mbw. A name such as lesson.v2 is kept as is because it already contains a dot.
        // The picked Uri returns under SaveFileChosenId.
        private void SavePressed()
        {
            if (!CheckAppWriteExternalStoragePermissions())
            {
                DisplayMessageDialog(Resources.GetString(Resource.String.AppNeedsStoragePermissionSAVE));
                return;
            }
            
            // need to form intent.
            Android.Content.Intent request = new Android.Content.Intent();
            request.SetType("Text/txt");
            request.SetAction(Android.Content.Intent.ActionCreateDocument);
            request.AddCategory(Android.Content.Intent.CategoryOpenable);
            if (string.IsNullOrEmpty(this.saveFilename))
            {
                this.saveFilename = "whiteboard.mbw";
            }
            else if (!this.saveFilename.Contains('.'))
            {
                this.saveFilename += ".mbw";
            }

            request.PutExtra(Android.Content.Intent.ExtraTitle, saveFilename);
            try
            {
                StartActivityForResult(
                    Android.Content.Intent.CreateChooser(request, "Save Norritec File"), SaveFileChosenId);
            } catch (System.Exception)
            {
                this.DisplayMessageDialog(Resource.String.AppNotInstalled);
            }
        }

        // Uses the same ad gating as LoadPressed but checks no permission here;
        // ExportWhiteboardLayer checks write permission after the name is chosen.
        private void ExportPressed()
        {
            // see _ExportPressed() for actual implementation
            if (interstitialAd.IsLoaded)
            {
                TraceLog.WriteLineThr("Interstitial Ad is loaded  ****** ");
                ((AdInterstitialListener)(interstitialAd.AdListener)).SetAction(_ExportPressed);
                interstitialAd.Show();
            }
            else
            {
                TraceLog.WriteLineThr("Interstitial Ad is NOT NOT loaded ****");
                RequestNewInterstitial();
                _ExportPressed();
            }
        }

        // Asks for the export name. The field is prefilled with the last export name or, while
        // none exists, with the last saved name stripped of its extension. Export closes the
        // keyboard, writes the image and remembers the typed name.
        private void _ExportPressed()
        {
            Dialog dialog = new Dialog(this);
            dialog.SetContentView(Resource.Layout.customExportDialog);
            dialog.SetTitle("Export (jpg)");

            TextView warn = (TextView)dialog.FindViewById(Resource.Id.exportLabel);
            warn.Text = Resources.GetString(Resource.String.PhysicalWidth);

            Button cancelButton = (Button)dialog.FindViewById(Resource.Id.cancelTextBtn);
            cancelButton.Click += delegate (object s, EventArgs arg)
            {
                dialog.Dismiss();
            };

            EditText filename = (EditText)dialog.FindViewById(Resource.Id.exportTxtFilename);

            if (string.IsNullOrEmpty(this.exportFilename) && !string.IsNullOrEmpty(this.saveFilename))
            {
                filename.Text = Path.GetFileNameWithoutExtension(this.saveFilename);
            }
            else
            {
                filename.Text = this.exportFilename;
            }

            Button exportButton = (Button)dialog.FindViewById(Resource.Id.okTextBtn);
            exportButton.Click += delegate (object s, EventArgs arg)
            {
              this.CloseAndroidKeyboard(dialog);
              dialog.Dismiss();
              this.ExportWhiteboardLayer(filename.Text);
              this.exportFilename = filename.Text;
            };

            dialog.Show();
        }
        #endregion
        #region Image Handling

        // Clearing is allowed offline, or while connected only when the engine reports the pen
        // available; otherwise the tap does nothing. Confirmation comes before the ad and the
        // clear.
        private void ClearPagePressed()
        {
            // Clear page is valid when there is at least 1 member and the pen is available.
            if ((this.whiteboard.ConnectionState == CustomerConnectionState.NotConnected) ||
                (this.whiteboard.ConnectionState == CustomerConnectionState.Connected && this.whiteboard.PenAvailable))
            {
                this.DisplayYesNoDialog("Clear Page?", ShowInterstitialAdForClearPage);
            }
        }

        private void ShowInterstitialAdForClearPage()
        {
            if (interstitialAd.IsLoaded)
            {
                TraceLog.WriteLineThr("Interstitial Ad is loaded  ****** ");
                ((AdInterstitialListener)(interstitialAd.AdListener)).SetAction(DoClearPage);
                interstitialAd.Show();
            }
            else
            {
                TraceLog.WriteLineThr("Interstitial Ad is NOT NOT loaded ****");
                RequestNewInterstitial();
                DoClearPage();
            }
        }

        // Clears the page in the engine, then redraws. The interactive and whiteboard layers are
        // invalidated, and the whiteboard layer also draws immediately through OnDraw.
        public void DoClearPage()
        {
            this.whiteboard.ClearPage();
            this.il.Invalidate();
            wl.Invalidate();
            wl.OnDraw();
        }

        // Only the session organizer may change the background image. When neither document nor
        // read storage permission is granted, a rationale or a permission request is shown and the
        // tap ends there. With either permission, the popup offers loading a picture or calling
        // EditBackgroundImage.
        private void EditPicturePressed()
        {
            if (!this.whiteboard.IsOrganizer)
                return;

            if(ContextCompat.CheckSelfPermission(this, Android.Manifest.Permission.ManageDocuments) != Android.Content.PM.Permission.Granted
                && ContextCompat.CheckSelfPermission(this, Android.Manifest.Permission.ReadExternalStorage) != Android.Content.PM.Permission.Granted)
            {
                View rootLayout = FindViewById(Android.Resource.Id.Content);

                if (ActivityCompat.ShouldShowRequestPermissionRationale(this, Android.Manifest.Permission.ReadExternalStorage))
                {
                    DisplayMessageDialog("Norritec Whiteboard requires read access to storage to load images",
                        () =>
                    {
                        ActivityCompat.RequestPermissions(this, new string[] { Android.Manifest.Permission.ReadExternalStorage }, 1);
                    });
                }
                else if(ActivityCompat.ShouldShowRequestPermissionRationale(this, Android.Manifest.Permission.ManageDocuments))
                {
                    DisplayMessageDialog("Norritec Whiteboard requires Manage Document to browse images",
                        () =>
                        {
                    ActivityCompat.RequestPermissions(this, new string[] { Android.Manifest.Permission.ManageDocuments }, 2);
                        });

                }
                else
                {
                    string[] permissions = { Android.Manifest.Permission.ReadExternalStorage, Android.Manifest.Permission.ManageDocuments };
                    this.RequestPermissions(permissions, 1);

                    DisplayMessageDialog(Resource.String.AppNeedsStoragePermissionLOAD);
                }

                return;
            }

            Dialog dialog = new Dialog(this);
            dialog.RequestWindowFeature((int)WindowFeatures.NoTitle);
            Android.Widget.LinearLayout layout = new Android.Widget.LinearLayout(ApplicationContext)
            {
                LayoutParameters = new Android.Widget.LinearLayout.LayoutParams(Android.Widget.LinearLayout.LayoutParams.WrapContent, Android.Widget.LinearLayout.LayoutParams.WrapContent),
                Orientation = Android.Widget.Orientation.Horizontal
            };
            layout.SetBackgroundColor(Color.Rgb(193, 193, 193));

            Android.Widget.ImageView loadPic = new Android.Widget.ImageView(this)
            {
                LayoutParameters = new Android.Widget.LinearLayout.LayoutParams(Android.Widget.LinearLayout.LayoutParams.WrapContent, Android.Widget.LinearLayout.LayoutParams.WrapContent)
            };
            loadPic.SetImageResource(Resource.Drawable.ic_insert_photo_black_48dp);
            loadPic.SetPadding(
                (int)(8 * displayMetrics.Density),
                (int)(8 * displayMetrics.Density),
                (int)(8 * displayMetrics.Density),
                (int)(8 * displayMetrics.Density)
            );

            // Dismisses the popup and picks an image, behind an interstitial when one is loaded,
            // the same way LoadPressed does.
            loadPic.Click += delegate (object sender, EventArgs ea)
            {
                dialog.Dismiss();
                if(interstitialAd.IsLoaded)
                {
                    TraceLog.WriteLineThr("Interstitial Ad is loaded  ****** ");
                    ((AdInterstitialListener)(interstitialAd.AdListener)).SetAction(_SelectImage);
                    interstitialAd.Show();
                }
                else
                {
                    TraceLog.WriteLineThr("Interstitial Ad is NOT NOT loaded ****");
                    RequestNewInterstitial();
                    _SelectImage();
                }

            };

            layout.AddView(loadPic);

            Android.Widget.ImageView remPic = new Android.Widget.ImageView(this)
            {
                LayoutParameters = new Android.Widget.LinearLayout.LayoutParams(Android.Widget.LinearLayout.LayoutParams.WrapContent, Android.Widget.LinearLayout.LayoutParams.WrapContent)
            };
            remPic.SetImageResource(Resource.Drawable.ic_do_not_disturb_black_48dp);
            remPic.SetPadding(
                (int)(8 * displayMetrics.Density),
                (int)(8 * displayMetrics.Density),
                (int)(8 * displayMetrics.Density),
                (int)(8 * displayMetrics.Density)
            );
            remPic.Click += delegate (object sender, EventArgs ea)
            {
                dialog.Dismiss();
                this.whiteboard.EditBackgroundImage();
            };

            layout.AddView(remPic);

            dialog.SetContentView(layout);
            WindowManagerLayoutParams wmlp = dialog.Window.Attributes;
            wmlp.Gravity = GravityFlags.Top | GravityFlags.Left;
            wmlp.X = this.toolLayout.Width;

            // Y comes from the screen position of the tool column's child at index 2, plus 60
            // pixels; the popup is 500 pixels wide.
            int[] location = new int[2];
            this.toolLayout.GetChildAt(2).GetLocationOnScreen(location);
            wmlp.Y = location[1] + 60;

            dialog.Show();
            dialog.Window.SetLayout(500, WindowManagerLayoutParams.WrapContent);
        }

        // Opens the image picker; the chosen image arrives in OnActivityResult under
        // ImageChosenId.
        private void _SelectImage()
        {
            Android.Content.Intent request = new Android.Content.Intent();
            request.SetType("image/*");
            request.SetAction(Android.Content.Intent.ActionGetContent);

            StartActivityForResult(Android.Content.Intent.CreateChooser(request, "Select Picture"), ImageChosenId);
        }
        #endregion
        // Shows a long toast. It is posted to the UI thread so the engine can call it from any
        // thread.
        public void DisplayMessageDialog(string msg)
        {
            this.RunOnUiThread(() =>
            {
                Android.Widget.Toast.MakeText(this, msg, Android.Widget.ToastLength.Long).Show();
            });
        }

        public void DisplayMessageDialog(int id)
        {
            this.RunOnUiThread(() =>
            {
                Android.Widget.Toast.MakeText(this, Resources.GetString(id), Android.Widget.ToastLength.Long).Show();
            });
        }
        // Alert with a single OK button that runs yesMethod when pressed; with a null action, OK
        // just closes the dialog. Show goes through RunOnUiThread.
        public void DisplayMessageDialog(string msg, Action yesMethod)
        {
            Android.App.AlertDialog.Builder alert = new Android.App.AlertDialog.Builder(this);
            alert.SetTitle("Norritec Whiteboard");
            alert.SetMessage(msg);


            alert.SetPositiveButton("OK", (senderAlert, args) =>
            {

                if(yesMethod != null)
                {
                    yesMethod();
                }
            });

            this.RunOnUiThread(() =>
            {
                alert.Show();
            });
        }
        // Yes runs yesMethod, and No closes without any action. Unlike the message variant, Show
        // is called on the current thread, so callers have to be on the UI thread already.
        public void DisplayYesNoDialog(string msg, Action yesMethod)
        {
            Android.App.AlertDialog.Builder alert = new Android.App.AlertDialog.Builder(this);
            alert.SetTitle("Norritec Whiteboard");
            alert.SetMessage(msg);

            alert.SetPositiveButton("Yes", (senderAlert, args) =>
            {
                if (yesMethod != null)
                {
                    yesMethod();
                }
            });

            alert.SetNegativeButton("No", (senderAlert, args) =>
            {
                // Do nothing.
            });

            alert.Show();
        }

        // Three-button variant: the positive button runs yesMethod, the negative runs the optional
        // noMethod, and the neutral only closes. The dialog is cancelable, and cancelling it runs
        // nothing.
        public void DisplayYesNoDialog(string msg,string yesBtnText, string noBtnText, string cancelBtnText, Action yesMethod, Action noMethod = null)
        {
            Android.App.AlertDialog.Builder alert = new Android.App.AlertDialog.Builder(this);
            alert.SetTitle("Norritec Whiteboard");
            alert.SetMessage(msg);
            alert.SetCancelable(true);
            alert.SetPositiveButton(yesBtnText, (senderAlert, args) =>
            {
                if (yesMethod != null)
                {
                    yesMethod();
                }
            });

            alert.SetNegativeButton(noBtnText, (senderAlert, args) =>
            {
                if (noMethod != null)
                {
                    noMethod();
                }
            });

            alert.SetNeutralButton(cancelBtnText, (senderAlert, args) => {
                // Do nothing
            });

            alert.Show();
        }

        // Lists the choices under a title and passes the index of the tapped row, matching the
        // order of choices, to onChoiceClicked.
        public void DisplayChoicesDialog(string msg, string[] choices, Action<int> onChoiceClicked)
        {
            Android.App.AlertDialog.Builder alert = new Android.App.AlertDialog.Builder(this);
            alert.SetTitle(msg);
            ChoiceListAdapter choiceAdapter = new ChoiceListAdapter(this, Android.Resource.Layout.SimpleListItem1, choices);

            alert.SetAdapter(choiceAdapter, (senderAlert, args) =>
            {
                if (onChoiceClicked != null)
                {
                    onChoiceClicked(args.Which);
                }
            });

            alert.Show();
        }

        // false asks whether to create or join a session; true goes straight to the join dialog.
        public void ConnectionDlg(bool jumpToJoinDlg)
        {
            if (!jumpToJoinDlg)
            {
                this.DisplayChoicesDialog("What would you like to do?", new string[] { "Create a Session", "Join a Session" }, onConnectionChoiceClicked);
            }
            else
            {
                this.BringUpJoinDlg();
            }
        }

        // For create, the free-session action is set on the ad listener before the dialog opens.
        // Accept stores the typed name, then either shows the loaded interstitial, whose close
        // runs BeginFreeConnection, or starts the free purchase on a worker thread at once. The
        // buy button is wired only when the engine's product list holds the 30-minute product.
        // Join opens the join dialog.
        private void onConnectionChoiceClicked(int choice)
        {
            if (choice == 0)
            {
                // see BeginFreeConnection() for actual implementation
                if (interstitialAd.IsLoaded)
                {
                    TraceLog.WriteLineThr("Interstitial Ad is loaded  ****** ");
                }
                else
                {
                    TraceLog.WriteLineThr("Interstitial Ad is NOT NOT loaded ****");
                    RequestNewInterstitial();
                }
                ((AdInterstitialListener)(interstitialAd.AdListener)).SetAction(BeginFreeConnection);
                
                Dialog dialog = new Dialog(this);
                dialog.RequestWindowFeature((int)WindowFeatures.NoTitle);
                dialog.SetContentView(Resource.Layout.customFreeCreateSessionDialog);

                Button cancelButton = (Button)dialog.FindViewById(Resource.Id.cancelFreeBtn);
                cancelButton.Click += delegate (object s, EventArgs arg)
                {
                    dialog.Dismiss();
                };

                EditText userName = (EditText)dialog.FindViewById(Resource.Id.txtFreeUserName);
                userName.Text = this.whiteboard.settings.userName;

                Button acceptButton = (Button)dialog.FindViewById(Resource.Id.okFreeBtn);
                acceptButton.Click += delegate (object s, EventArgs arg)
                {
                    if (whiteboard != null)
                    {
                        this.CloseAndroidKeyboard(dialog);
                        dialog.Dismiss();
                        userNameForFreeConnection = userName.Text;
                        // The ad shown here closes into BeginFreeConnection, which reads
                        // userNameForFreeConnection; without a loaded ad, the purchase starts
                        // directly with the field's text.
                        if (interstitialAd.IsLoaded)
                        {
                            interstitialAd.Show();
                        }
                        else
                        {
                            Task.Run(() => { whiteboard.PurchaseConsumableItem(userName.Text, "Free"); });
                        }
                    }
                };                
                
                Button buyButton = (Button)dialog.FindViewById(Resource.Id.btnBuyConnectionForMinutes);

                Dictionary<string, InAppPurchaseInfo> productSkuInfo = this.whiteboard.GetProductInfo();

                InAppPurchaseInfo productInfo;
                if (productSkuInfo.Count > 0 && buyButton != null && productSkuInfo.TryGetValue("norritecwhiteboard.30min.p2.1", out productInfo))
                {
                    buyButton.Enabled = true;
                    buyButton.Text = "Buy " + productInfo.LocalizedPrice;
                    buyButton.Click += delegate (object s, EventArgs arg)
                    {
                        if (whiteboard != null)
                        {
                            this.CloseAndroidKeyboard(dialog);
                            dialog.Dismiss();
                            Task.Run(() => { whiteboard.PurchaseConsumableItem(userName.Text, "norritecwhiteboard.30min.p2.1"); });
                        }
                    };
                }

                dialog.Show();
            }
            else if (choice == 1)
            {
                this.BringUpJoinDlg();
            }
        }

        // Starts the free session on a worker thread. It uses the name saved by the create dialog
        // because it runs later, from the ad listener.
        protected void BeginFreeConnection()
        {
            Task.Run(() => { whiteboard.PurchaseConsumableItem(userNameForFreeConnection, "Free"); });
        }

        // Asks for the session id and user name, then joins on a worker thread against the fixed
        // server string, so the button handler returns immediately.
        internal void BringUpJoinDlg()
        {
            string server= "sessions.example:443";
            Dialog dialog = new Dialog(this);
            dialog.RequestWindowFeature((int)WindowFeatures.NoTitle);
            dialog.SetContentView(Resource.Layout.customConnectionDialog);

            Button cancelButton = (Button)dialog.FindViewById(Resource.Id.cancelBtn);
            cancelButton.Click += delegate (object s, EventArgs arg)
            {
                dialog.Dismiss();
            };

            EditText connectSessionID = (EditText)dialog.FindViewById(Resource.Id.txtSessionID);
            EditText userName = (EditText)dialog.FindViewById(Resource.Id.txtUserNameForJoinConnection);
            userName.Text = this.whiteboard.settings.userName;

            Button connectButton = (Button)dialog.FindViewById(Resource.Id.okBtn);
            connectButton.Click += delegate
            {
                if (whiteboard != null)
                {
                    this.CloseAndroidKeyboard(dialog);
                    dialog.Dismiss();
                    Task.Run(() => { whiteboard.Connect_JoinSession(connectSessionID.Text, userName.Text, server); });
                }
            };

            dialog.Show();
        }
        // Hides the soft keyboard for the dialog's focused view; if no view has focus, it does
        // nothing.
        public void CloseAndroidKeyboard(Dialog dlg)
        {
            View view = dlg.CurrentFocus;
            if (view != null)
            {
                InputMethodManager imm = (InputMethodManager)GetSystemService(InputMethodService);
                imm.HideSoftInputFromWindow(view.WindowToken, 0);
            }
        }

        #region Color Picker

        // Applies the same rule as clearing: the dialog opens when offline, or when connected with
        // the pen available.
        public void ColorPressed()
        {
            if ((this.whiteboard.ConnectionState == CustomerConnectionState.NotConnected) ||
                (this.whiteboard.ConnectionState == CustomerConnectionState.Connected && this.whiteboard.PenAvailable))
            {
                this.ColorDlg();
            }
        }
        // Builds a 30 dp square swatch by splitting a packed ARGB int into channels. For blue,
        // 0xFF0000FF gives alpha 255, red 0, green 0 and blue 255, and at density 2 the bitmap is
        // 60 by 60 pixels. The alpha mask is a uint, so that step works in long arithmetic and a
        // negative int still yields alpha 0 to 255.
        Android.Graphics.Bitmap CreateColorBitmapIcon(int color)
        {
            Android.Graphics.Bitmap bitmap = Android.Graphics.Bitmap.CreateBitmap((int)(30 * displayMetrics.Density), (int)(30 * displayMetrics.Density), Android.Graphics.Bitmap.Config.Argb8888);
            Android.Graphics.Canvas canvas = new Android.Graphics.Canvas(bitmap);
            Android.Graphics.Paint paint = new Android.Graphics.Paint();
            paint.Color = Android.Graphics.Color.Argb((int)((color & 0xff000000) >> 24), (color & 0x00ff0000) >> 16, (color & 0x0000ff00) >> 8, (color & 0x000000ff));
            canvas.DrawRect(0, 0, 30 * displayMetrics.Density, 30 * displayMetrics.Density, paint);

            return bitmap;
        }

        #endregion

        #region Line Thickness Picker

        // Opens the thickness picker under the same rule as colors: offline, or connected with the
        // pen available.
        private void LineThicknessPressed()
        {
            if ((this.whiteboard.ConnectionState == CustomerConnectionState.NotConnected) ||
                (this.whiteboard.ConnectionState == CustomerConnectionState.Connected && this.whiteboard.PenAvailable))
            {
                this.LineThicknessDlg();
            }
        }
        #endregion
        #region Settings

        // Settings popup for grid lines and snap to grid, prefilled from the engine. OK copies
        // both boxes into the settings, lets the engine react, then redraws whichever layers are
        // marked; Cancel changes nothing. The values reach preferences on the next pause.
        public void SettingsDlg()
        {
            Android.Views.LayoutInflater inflater = this.LayoutInflater;

            var layout = inflater.Inflate(Resource.Layout.customSettings, null);

            Android.App.AlertDialog.Builder alert = new Android.App.AlertDialog.Builder(this);
            alert.SetView(layout);
            alert.SetTitle("Settings Dialog");

            CheckBox showGridLines = (CheckBox)layout.FindViewById(Resource.Id.cbShowGridLines);
            CheckBox snapToGrid = (CheckBox)layout.FindViewById(Resource.Id.cbSnapToGrid);

            showGridLines.Checked = this.whiteboard.settings.showGridLines;
            snapToGrid.Checked = this.whiteboard.settings.snapToGrid;

            alert.SetPositiveButton("OK", (senderAlert, args) =>
            {
                this.whiteboard.settings.showGridLines = showGridLines.Checked;
                this.whiteboard.settings.snapToGrid = snapToGrid.Checked;
                this.whiteboard.SettingsChanged();
                this.ExecuteRedraw();
            });

            alert.SetNegativeButton("Cancel", (senderAlert, args) =>
            {
                // Do nothing.
            });

            alert.Show();

        }
        #endregion
        #region Popups

        public void closeConnectionPopup_Click()
        {
            // Nothing to do for Xamarin Android
        }

        #endregion

        #endregion

        // Refreshes the member display from the engine's JSON while connected. The text shows the
        // client holding the pen, or [Available] when none has it; if several report it, the last
        // one in the array wins. Clients not flagged IsParticipant go to the front of the dropdown
        // list. When the state is not connected, it resets the count and hides everything.
        public void UpdateUserList(int count, string jsonData = null)
        {
            this.RunOnUiThread(() =>
            {
                if (this.whiteboard.ConnectionState == CustomerConnectionState.Connected)
                {
                    DateTime lastestMember = DateTime.MinValue;
                    string lastestMemberName = string.Empty;

                    userCount.Text = count+"";

                    userCount.Visibility = ViewStates.Visible;
                    backgroundForUserCount.Visibility = ViewStates.Visible;

                    UserListMenu.Visibility = ViewStates.Visible;
                    Newtonsoft.Json.Linq.JObject parsedJsonObj = Newtonsoft.Json.Linq.JObject.Parse(jsonData);
                    Newtonsoft.Json.Linq.JArray clientArray = (Newtonsoft.Json.Linq.JArray)parsedJsonObj["Clients"];
                    if (clientArray != null)
                    {
                        List<string> userNames = new List<string>();
                        userList.Text = "[Available]";
                        foreach (Newtonsoft.Json.Linq.JObject clientObj in clientArray.Children())
                        {
                            string name = (string)clientObj["ClientName"];
                            bool? hasPen = (bool?)clientObj["HasPen"];
                            if (hasPen.HasValue && hasPen.Value)
                                userList.Text = name;

                            string utcTimeConnected = (string)clientObj["TimeConnectedUTC"];
                            if (!string.IsNullOrEmpty(utcTimeConnected))
                            {
                                // Times are parsed with the en-US culture, so the month and day
                                // order does not depend on the device locale. The latest time
                                // decides the name announced on join.
                                DateTime timeConnected = DateTime.Parse(utcTimeConnected, new CultureInfo("en-US"));
                                if (timeConnected.CompareTo(lastestMember) > 0)
                                {
                                    lastestMember = timeConnected;
                                    lastestMemberName = name;
                                }
                            }

                            if((bool)clientObj["IsParticipant"])
                            {
                                userNames.Add(name); 
                            }
                            else
                            {
                                userNames.Insert(0, name);
                            }

                        }
                        UserListAdapter = new ArrayAdapter<String>(this, Android.Resource.Layout.SimpleListItem1, userNames.ToArray());

                    }

                    // Announces only a rise in the count: going from 2 to 3 shows the member with
                    // the latest TimeConnectedUTC followed by has joined, while a drop shows
                    // nothing.
                    if (count > currentConnectionCount)
                    {
                        this.whiteboard.ShowMessageOnPage(lastestMemberName + " has joined");
                    }
                    currentConnectionCount = count;
                }
                else
                {
                    currentConnectionCount = 0;
                    backgroundForUserCount.Visibility = ViewStates.Invisible;
                    userCount.Visibility = ViewStates.Invisible;
                    this.userList.Text = "";
                    UserListMenu.Visibility = ViewStates.Gone;

                }
            });
        }

        // Shows the banner area and loads a banner; the request marks one device id as a test
        // device.
        public void ShowAds()
        {
            this.RunOnUiThread(() =>
            {
                adLayout.Visibility = ViewStates.Visible;

                AdRequest request = new AdRequest.Builder().AddTestDevice("TEST_DEVICE_ID").Build();
                adView.LoadAd(request);
            });
        }

        public void DisableAds()
        {
            adLayout.Visibility = ViewStates.Gone;
            this.RunOnUiThread(() =>
            {
                adLayout.Visibility = ViewStates.Gone;
            });

        }
        private void WhiteboardLayerLayoutChange(object sender, View.LayoutChangeEventArgs e)
        {
            if (whiteboard != null)
            {
                whiteboard.WindowSizeChanged();
            }
        }
        // Loads the next interstitial. Until loading finishes, IsLoaded stays false and actions
        // run without an ad.
        protected void RequestNewInterstitial()
        {
            AdRequest adRequest = new AdRequest.Builder()
                    .AddTestDevice("TEST_DEVICE_ID")
                    .Build();

            interstitialAd.LoadAd(adRequest);
        }

        // Formats the remaining seconds through the minutes and seconds of a TimeSpan. 125 gives
        // 02:05 and 0 gives --:--. Hours are not shown, so 3725 gives 02:05 and any whole number
        // of hours also gives --:--.
        public void UpdateCountdownTimer(int secondsToGo)
        {
            if (remainingText == null) return;

            TimeSpan t = new TimeSpan(0, 0, secondsToGo);

            string displayString = "--:--";

            if(!(t.Minutes == 0 && t.Seconds == 0))
                displayString = t.ToString(@"mm\:ss");

            this.RunOnUiThread(() =>
            {
                remainingText.Text = displayString;
            });
        }

        // Exports the whiteboard layer as a JPEG into the public Pictures folder. The extension is
        // replaced to match the format, so notes becomes notes.jpg and notes.png becomes
        // notes.jpg. Without write permission, nothing is written. If the file already exists, the
        // user is asked before it is overwritten, and No drops the export.
        public void ExportWhiteboardLayer(string filename)
        {
            Bitmap.CompressFormat format = Bitmap.CompressFormat.Jpeg;

            if (!CheckAppWriteExternalStoragePermissions())
            {
                DisplayMessageDialog(Resources.GetString(Resource.String.AppNeedsStoragePermissionSAVE));
                return;
            }

            Bitmap bitmap = DrawToBitmap();

            if (format == Bitmap.CompressFormat.Jpeg)
            {
                filename = Path.ChangeExtension(filename, "jpg");
            }
            else if (format == Bitmap.CompressFormat.Png)
            {
                filename = Path.ChangeExtension(filename, "png");
            }


            string targetFolder = Android.OS.Environment.GetExternalStoragePublicDirectory(Android.OS.Environment.DirectoryPictures).AbsolutePath;

            // If file exists, verify overwrite permission - Advisory.
            if (File.Exists(Path.Combine(targetFolder, filename)))
            {
                DisplayYesNoDialog(Resources.GetString(Resource.String.FileExistsOverwrite), () =>
                {
                    this.WriteBitmap(filename, bitmap, format);
                });
            }
            else
            {
                this.WriteBitmap(filename, bitmap, format);
            }


        }
        // Renders the whiteboard layer at its current size onto a white bitmap by calling the
        // engine's draw handler with a canvas of its own. The background and interactive layers
        // are not drawn.
        public Bitmap DrawToBitmap()
        {
            int w = wl.Width;
            int h = wl.Height;

            Bitmap bm = Bitmap.CreateBitmap(w, h, Bitmap.Config.Argb8888);
            Canvas c = new Canvas(bm);
            c.DrawColor(Android.Graphics.Color.White);

            LayerOnDrawEventArg args = new LayerOnDrawEventArg(c, c.Width, c.Height);
            whiteboard.WhiteboardLayerOnDraw(c, args);

            return bm;
        }

        // Creates the Pictures folder if needed, writes the bitmap at quality 100, and asks the
        // media scanner to index the file so gallery apps can see it. Any failure is logged and
        // reported with a toast.
        private void WriteBitmap(string filename, Android.Graphics.Bitmap bitmap, Android.Graphics.Bitmap.CompressFormat format)
        {
            string targetFolder;

            try
            {
                targetFolder = Android.OS.Environment.GetExternalStoragePublicDirectory(Android.OS.Environment.DirectoryPictures).AbsolutePath;

                if (string.IsNullOrEmpty(targetFolder))
                {
                    DisplayMessageDialog(Resource.String.FileSaveError);
                    return;
                }

                if (!System.IO.Directory.Exists(targetFolder))
                {
                    System.IO.Directory.CreateDirectory(targetFolder);
                }

                string target = Path.Combine(targetFolder, filename);

                using (System.IO.Stream outputStream = new System.IO.FileStream(target, System.IO.FileMode.Create))
                {
                    bitmap.Compress(format, 100, outputStream);
                }

                MediaScannerConnection.ScanFile(this, new string[] { target }, null, null);
            }
            catch (System.Exception e)
            {
                TraceLog.WriteLineThr("Error saving image. Exception: " + e.Message);
                DisplayMessageDialog(Resource.String.FileSaveError);
            }

        }



        #region Storage Permission Check

        // Returns true only when write storage permission is already granted. Otherwise it shows a
        // rationale whose OK starts the request, or requests directly, and returns false. The
        // calling action then stops and has to be repeated after the user grants permission.
        private bool CheckAppWriteExternalStoragePermissions()
        {
            if (ContextCompat.CheckSelfPermission(this, Android.Manifest.Permission.WriteExternalStorage) != Android.Content.PM.Permission.Granted)
            {
                if (ActivityCompat.ShouldShowRequestPermissionRationale(this, Android.Manifest.Permission.WriteExternalStorage))
                {
                    DisplayMessageDialog(Resources.GetString(Resource.String.AppNeedsStorageSavePermissionPopup),
                        () => { ActivityCompat.RequestPermissions(this, new string[] { Android.Manifest.Permission.WriteExternalStorage }, 1); }
                        );
                }
                else
                {
                    string[] permissions = { Android.Manifest.Permission.WriteExternalStorage };
                    this.RequestPermissions(permissions, 1);
                }

                return false;
            }
            else
            {
                return true;
            }

        }
        // Read counterpart of the write check: the same flow, returning false while the request is
        // pending.
        private bool CheckAppReadExternalStoragePermissions()
        {
            if (ContextCompat.CheckSelfPermission(this, Android.Manifest.Permission.ReadExternalStorage) != Android.Content.PM.Permission.Granted)
            {
                if (ActivityCompat.ShouldShowRequestPermissionRationale(this, Android.Manifest.Permission.ReadExternalStorage))
                {
                    DisplayMessageDialog(Resources.GetString(Resource.String.AppNeedsStorageLoadPermissionPopup),
                        () =>
                        {
                            ActivityCompat.RequestPermissions(this, new string[] { Android.Manifest.Permission.ReadExternalStorage }, 1);
                        }
                        );
                }
                else
                {
                    string[] permissions = { Android.Manifest.Permission.ReadExternalStorage };
                    this.RequestPermissions(permissions, 1);
                }

                return false;
            }
            else
            {
                return true;
            }
        }
        #endregion
    }
}
