#pragma warning disable 1591
// The app's resource ids, written by hand in the form Xamarin.Android generates for Resources/ (this build has
// no Android tooling): ids as aapt numbers them, drawables in name order. Keep it in step with Resources/.

namespace WhiteboardAndroid
{
	
	
	public partial class Resource
	{
		
		public partial class Drawable
		{
			
			// aapt resource value: 0x7F020000
			public const int ic_account_circle_black_48dp = 2130837504;
			
			// aapt resource value: 0x7F020001
			public const int ic_brush_black_48dp2 = 2130837505;
			
			// aapt resource value: 0x7F020002
			public const int ic_brush_black_48dp3 = 2130837506;
			
			// aapt resource value: 0x7F020003
			public const int ic_brush_black_48dp4 = 2130837507;
			
			// aapt resource value: 0x7F020004
			public const int ic_brush_black_48dp5 = 2130837508;
			
			// aapt resource value: 0x7F020005
			public const int ic_check_box_outline_blank_black_36dp = 2130837509;
			
			// aapt resource value: 0x7F020006
			public const int ic_clear_black_48dp = 2130837510;
			
			// aapt resource value: 0x7F020007
			public const int ic_color_lens_black_48dp = 2130837511;
			
			// aapt resource value: 0x7F020008
			public const int ic_crop_square_black_48dp = 2130837512;
			
			// aapt resource value: 0x7F020009
			public const int ic_do_not_disturb_black_48dp = 2130837513;
			
			// aapt resource value: 0x7F02000A
			public const int ic_expand_more_black_48dp = 2130837514;
			
			// aapt resource value: 0x7F02000B
			public const int ic_explore_black_48dp = 2130837515;
			
			// aapt resource value: 0x7F02000C
			public const int ic_face_black_48dp = 2130837516;
			
			// aapt resource value: 0x7F02000D
			public const int ic_folder_open_black_48dp = 2130837517;
			
			// aapt resource value: 0x7F02000E
			public const int ic_format_size_black_48dp = 2130837518;
			
			// aapt resource value: 0x7F02000F
			public const int ic_gesture_black_48dp = 2130837519;
			
			// aapt resource value: 0x7F020010
			public const int ic_help_outline_black_48dp = 2130837520;
			
			// aapt resource value: 0x7F020011
			public const int ic_image_black_48dp = 2130837521;
			
			// aapt resource value: 0x7F020012
			public const int ic_import_export_black_48dp = 2130837522;
			
			// aapt resource value: 0x7F020013
			public const int ic_insert_photo_black_48dp = 2130837523;
			
			// aapt resource value: 0x7F020014
			public const int ic_panorama_fish_eye_black_48dp = 2130837524;
			
			// aapt resource value: 0x7F020015
			public const int ic_perm_scan_wifi_black_36dp = 2130837525;
			
			// aapt resource value: 0x7F020016
			public const int ic_remove_black_48dp = 2130837526;
			
			// aapt resource value: 0x7F020017
			public const int ic_save_black_48dp = 2130837527;
			
			// aapt resource value: 0x7F020018
			public const int ic_settings_black_48dp = 2130837528;
			
			// aapt resource value: 0x7F020019
			public const int ic_share_black_48dp = 2130837529;
			
			// aapt resource value: 0x7F02001A
			public const int ic_star_black_48dp = 2130837530;
			
			// aapt resource value: 0x7F02001B
			public const int ic_star_border_black_48dp = 2130837531;
			
			// aapt resource value: 0x7F02001C
			public const int ic_star_half_black_48dp = 2130837532;
			
			// aapt resource value: 0x7F02001D
			public const int ic_timeline_black_48dp = 2130837533;
			
			// aapt resource value: 0x7F02001E
			public const int ic_undo_black_48dp = 2130837534;
			
			// aapt resource value: 0x7F02001F
			public const int ic_wifi_black_48dp = 2130837535;
			
			// aapt resource value: 0x7F020020
			public const int icon = 2130837536;
			
			// aapt resource value: 0x7F020021
			public const int size_1 = 2130837537;
			
			// aapt resource value: 0x7F020022
			public const int size_2 = 2130837538;
			
			// aapt resource value: 0x7F020023
			public const int size_3 = 2130837539;
			
			// aapt resource value: 0x7F020024
			public const int size_4 = 2130837540;
			
			private Drawable()
			{
			}
		}
		
		public partial class Id
		{
			
			// aapt resource value: 0x7F050000
			public const int btnBuyConnectionForMinutes = 2131034112;
			
			// aapt resource value: 0x7F050001
			public const int cancelBtn = 2131034113;
			
			// aapt resource value: 0x7F050002
			public const int cancelFreeBtn = 2131034114;
			
			// aapt resource value: 0x7F050003
			public const int cancelTextBtn = 2131034115;
			
			// aapt resource value: 0x7F050004
			public const int cbShowGridLines = 2131034116;
			
			// aapt resource value: 0x7F050005
			public const int cbSnapToGrid = 2131034117;
			
			// aapt resource value: 0x7F050006
			public const int exportLabel = 2131034118;
			
			// aapt resource value: 0x7F050007
			public const int exportTxtFilename = 2131034119;
			
			// aapt resource value: 0x7F050008
			public const int okBtn = 2131034120;
			
			// aapt resource value: 0x7F050009
			public const int okFreeBtn = 2131034121;
			
			// aapt resource value: 0x7F05000A
			public const int okTextBtn = 2131034122;
			
			// aapt resource value: 0x7F05000B
			public const int txtFontSize = 2131034123;
			
			// aapt resource value: 0x7F05000C
			public const int txtFreeUserName = 2131034124;
			
			// aapt resource value: 0x7F05000D
			public const int txtSessionID = 2131034125;
			
			// aapt resource value: 0x7F05000E
			public const int txtText = 2131034126;
			
			// aapt resource value: 0x7F05000F
			public const int txtUserNameForJoinConnection = 2131034127;
			
			private Id()
			{
			}
		}
		
		public partial class Layout
		{
			
			// aapt resource value: 0x7F030000
			public const int customConnectionDialog = 2130903040;
			
			// aapt resource value: 0x7F030001
			public const int customExportDialog = 2130903041;
			
			// aapt resource value: 0x7F030002
			public const int customFreeCreateSessionDialog = 2130903042;
			
			// aapt resource value: 0x7F030003
			public const int customSettings = 2130903043;
			
			// aapt resource value: 0x7F030004
			public const int customTextDialog = 2130903044;
			
			private Layout()
			{
			}
		}
		
		public partial class String
		{
			
			// aapt resource value: 0x7F040000
			public const int AppNeedsStorageLoadPermissionPopup = 2130968576;
			
			// aapt resource value: 0x7F040001
			public const int AppNeedsStoragePermissionLOAD = 2130968577;
			
			// aapt resource value: 0x7F040002
			public const int AppNeedsStoragePermissionSAVE = 2130968578;
			
			// aapt resource value: 0x7F040003
			public const int AppNeedsStorageSavePermissionPopup = 2130968579;
			
			// aapt resource value: 0x7F040004
			public const int AppNotInstalled = 2130968580;
			
			// aapt resource value: 0x7F040005
			public const int FileExistsOverwrite = 2130968581;
			
			// aapt resource value: 0x7F040006
			public const int FileSaveError = 2130968582;
			
			// aapt resource value: 0x7F040007
			public const int PhysicalWidth = 2130968583;
			
			private String()
			{
			}
		}
		
	}
}
#pragma warning restore 1591
