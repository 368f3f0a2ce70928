/*
 * Fills this resource dictionary with named colors: most keys get fixed hex values, and the light
 * and dark variants come from nested contributor methods.
 */
#pragma warning disable
using global::Microsoft.Maui.Controls.Xaml;
namespace CharitySync.Resources.Styles
{
	
	[global::Microsoft.Maui.Controls.Xaml.XamlFilePathAttribute("Resources/Styles/Colors.xaml")]
	public partial class Colors : global::Microsoft.Maui.Controls.ResourceDictionary
	{
		
		[global::System.CodeDom.Compiler.GeneratedCode("Microsoft.Maui.Controls.SourceGen", "1.0.0.0")]
		private void InitializeComponent()
		{
			this["ThemeSurface"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#FFFFFF");
			this["ThemeSurfaceVariant"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#F1F5F9");
			this["ThemePageBackground"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#EEF2F7");
			this["ThemeOutline"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#C9D2DF");
			this["ThemeOutlineVariant"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#E4E9F0");
			this["ThemeShadow"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#0A182640");
			this["ThemeInteractiveHover"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#E1EAF6");
			this["ThemeInteractivePressed"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#DBE7F5");
			this["MembersPaneBackground"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#EEF2F7");
			this["MembersCardSurface"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#EEF2F7");
			this["MembersCardBorder"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#D7DDE7");
			this["MembersOutlineStrong"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#705A93");
			this["MembersOutlineMuted"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#BABCBD");
			this["MembersInputFillInactive"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#FFFFFF");
			this["MembersInputFillFocused"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#FDF8FF");
			this["MembersInputFillActive"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#E1EAF6");
			this["MembersInputFillWarning"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#FFF8ED");
			this["MembersInputFillError"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#FFF3F8");
			this["MembersInputFillSuccess"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#EEF9EF");
			this["MembersInputFillFilled"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#E4E9F0");
			this["MembersTextColor"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#222222");
			this["MembersSecondaryTextColor"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#555555");
			this["MembersAssistiveTextColor"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#555555");
			this["MembersTextFilledColor"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#222222");
			this["OperationStatusSurface"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#E8F2FF");
			this["OperationStatusBorder"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#6AA9F8");
			this["OperationStatusText"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#184F9A");
			this["OperationStatusDivider"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#A8C7F0");
			this["AppBorderColor"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#DADCE0");
			this["AppTextColor"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#202124");
			this["AppTextSecondaryColor"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#5F6368");
			this["AppTextMutedColor"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#80868B");
			this["AppOutlineStrong"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#6F6F72");
			this["AppSurfaceWhite"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#FFFFFF");
			this["AppSurfaceMuted"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#F8F9FA");
			this["AppPrimaryColor"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#0B57D0");
			this["AppPrimaryHoverColor"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#0A4BB4");
			this["AppPrimaryPressedColor"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#08419A");
			this["AppPrimaryLightColor"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#E8F0FE");
			this["AppDangerScrimColor"] = global::Microsoft.Maui.Graphics.Colors.Black;
			this["AppShadowColor"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#202124");
			this["AppDanger"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#FF3B30");
			this["AppDangerDark"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#FF453A");
			this["AppTextHint"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#40535B66");
			this["WarningNoticeBackground"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#FFF4E3");
			this["WarningNoticeBorder"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#F3C574");
			this["WarningNoticeText"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#8A4B00");
			this["WarningNoticeActionText"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#8A4B00");
			this["AdminMetricSurface"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#EEF2F7");
			this["AdminMetricBorder"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#D6DDE7");
			this["AdminMetricValueText"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#145A99");
			this["AdminMetricLabelText"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#145A99");
			this["AdminInfoSurface"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#EAF3FF");
			this["AdminInfoBorder"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#8FB8F2");
			this["AdminInfoRowText"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#145A99");
			this["AdminActionSurface"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#FFF8F2");
			this["AdminActionBorder"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#D0B489");
			this["AdminActionRowText"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#145A99");
			this["AdminTableHeaderSurface"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#E1EAF6");
			this["AdminTableRowBorder"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#D7E2F1");
			this["AdminTableHeaderText"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#145A99");
			this["AdminTablePrimaryText"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#145A99");
			this["AdminTableMetaText"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#145A99");
			this["AdminTableScrollSurface"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#E1EAF6");
			this["AdminTableScrollBorder"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#C3D2E8");
			this["AdminTableEmptyText"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#145A99");
			this["ColorBorder"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#D9D9D9");
			this["ColorGlobalBackground"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#EEF2F7");
			this["ColorText"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#18314F");
			this["ColorSectionTitle"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#705A93");
			this["ColorTextSecondary"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#54637F");
			this["ColorTextMuted"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#73D2E8");
			this["ColorSurfaceWhite"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#FFFFFF");
			this["ColorGoogleBlue"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#0B57D0");
			this["ColorGoogleBlueHover"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#0A4BB4");
			this["ColorGooglePressed"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#08419A");
			this["ColorGoogleLightBlue"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#E8F0FE");
			this["ColorBlack"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#000000");
			this["ColorPageBackgroundGray"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#F7F7F7");
			this["ColorInputSuccessBackground"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#F1F5EA");
			this["ColorInputErrorBackground"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#FCF2F3");
			this["ColorInputActiveBackground"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#E8F0FE");
			this["ColorInputInactiveBackground"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#EEF2F7");
			this["ColorSuccessText"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#4E913A");
			this["ColorSuccessBorder"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#4E913A");
			this["ColorDanger"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#B91C1C");
			this["ColorDangerBorder"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#FF0000");
			this["ColorDangerText"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#FF0000");
			this["ColorDangerActionText"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#B45309");
			this["ColorWarningBorder"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#FFA234");
			this["ColorWarningText"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#FFA234");
			this["ColorAdminStatText"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#145A99");
			this["ColorGoogleLargeBorder"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#70757A");
			this["ColorGoogleNormalBorder"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#80868B");
			this["ColorGoogleShadow"] = global::Microsoft.Maui.Graphics.Color.FromArgb("#3C4043");
			this["InputBackground_Light"] = global::CharitySync.Resources.Styles.Colors.__ResourceContributor__.__Microsoft_Maui_Graphics_Color_Microsoft_Maui_Controls_ResourceDictionary_InputBackground_Light();
			this["InputPlaceholder_Light"] = global::CharitySync.Resources.Styles.Colors.__ResourceContributor__.__Microsoft_Maui_Graphics_Color_Microsoft_Maui_Controls_ResourceDictionary_InputPlaceholder_Light();
			this["InputBorder_Active_Light"] = global::CharitySync.Resources.Styles.Colors.__ResourceContributor__.__Microsoft_Maui_Graphics_Color_Microsoft_Maui_Controls_ResourceDictionary_InputBorder_Active_Light();
			this["InputBorder_Idle_Light"] = global::CharitySync.Resources.Styles.Colors.__ResourceContributor__.__Microsoft_Maui_Graphics_Color_Microsoft_Maui_Controls_ResourceDictionary_InputBorder_Idle_Light();
			this["RadioDotColor_Light"] = global::CharitySync.Resources.Styles.Colors.__ResourceContributor__.__Microsoft_Maui_Graphics_Color_Microsoft_Maui_Controls_ResourceDictionary_RadioDotColor_Light();
			this["RadioStrokeColor_Light"] = global::CharitySync.Resources.Styles.Colors.__ResourceContributor__.__Microsoft_Maui_Graphics_Color_Microsoft_Maui_Controls_ResourceDictionary_RadioStrokeColor_Light();
			this["GoogleCapsuleGradientTop_Light"] = global::CharitySync.Resources.Styles.Colors.__ResourceContributor__.__Microsoft_Maui_Graphics_Color_Microsoft_Maui_Controls_ResourceDictionary_GoogleCapsuleGradientTop_Light();
			this["GoogleCapsuleGradientMid_Light"] = global::CharitySync.Resources.Styles.Colors.__ResourceContributor__.__Microsoft_Maui_Graphics_Color_Microsoft_Maui_Controls_ResourceDictionary_GoogleCapsuleGradientMid_Light();
			this["GoogleCapsuleGradientBottom_Light"] = global::CharitySync.Resources.Styles.Colors.__ResourceContributor__.__Microsoft_Maui_Graphics_Color_Microsoft_Maui_Controls_ResourceDictionary_GoogleCapsuleGradientBottom_Light();
			this["GoogleToggleOffSurfaceColor_Light"] = global::CharitySync.Resources.Styles.Colors.__ResourceContributor__.__Microsoft_Maui_Graphics_Color_Microsoft_Maui_Controls_ResourceDictionary_GoogleToggleOffSurfaceColor_Light();
			this["GoogleToggleOffBorderColor_Light"] = global::CharitySync.Resources.Styles.Colors.__ResourceContributor__.__Microsoft_Maui_Graphics_Color_Microsoft_Maui_Controls_ResourceDictionary_GoogleToggleOffBorderColor_Light();
			this["ToggleThumbGradientTop_Light"] = global::CharitySync.Resources.Styles.Colors.__ResourceContributor__.__Microsoft_Maui_Graphics_Color_Microsoft_Maui_Controls_ResourceDictionary_ToggleThumbGradientTop_Light();
			this["ToggleThumbGradientBottom_Light"] = global::CharitySync.Resources.Styles.Colors.__ResourceContributor__.__Microsoft_Maui_Graphics_Color_Microsoft_Maui_Controls_ResourceDictionary_ToggleThumbGradientBottom_Light();
			this["InputBackground_Dark"] = global::CharitySync.Resources.Styles.Colors.__ResourceContributor__.__Microsoft_Maui_Graphics_Color_Microsoft_Maui_Controls_ResourceDictionary_InputBackground_Dark();
			this["InputPlaceholder_Dark"] = global::CharitySync.Resources.Styles.Colors.__ResourceContributor__.__Microsoft_Maui_Graphics_Color_Microsoft_Maui_Controls_ResourceDictionary_InputPlaceholder_Dark();
			this["InputBorder_Active_Dark"] = global::CharitySync.Resources.Styles.Colors.__ResourceContributor__.__Microsoft_Maui_Graphics_Color_Microsoft_Maui_Controls_ResourceDictionary_InputBorder_Active_Dark();
			this["InputBorder_Idle_Dark"] = global::CharitySync.Resources.Styles.Colors.__ResourceContributor__.__Microsoft_Maui_Graphics_Color_Microsoft_Maui_Controls_ResourceDictionary_InputBorder_Idle_Dark();
			this["RadioDotColor_Dark"] = global::CharitySync.Resources.Styles.Colors.__ResourceContributor__.__Microsoft_Maui_Graphics_Color_Microsoft_Maui_Controls_ResourceDictionary_RadioDotColor_Dark();
			this["RadioStrokeColor_Dark"] = global::CharitySync.Resources.Styles.Colors.__ResourceContributor__.__Microsoft_Maui_Graphics_Color_Microsoft_Maui_Controls_ResourceDictionary_RadioStrokeColor_Dark();
			this["GoogleCapsuleGradientTop_Dark"] = global::CharitySync.Resources.Styles.Colors.__ResourceContributor__.__Microsoft_Maui_Graphics_Color_Microsoft_Maui_Controls_ResourceDictionary_GoogleCapsuleGradientTop_Dark();
			this["GoogleCapsuleGradientMid_Dark"] = global::CharitySync.Resources.Styles.Colors.__ResourceContributor__.__Microsoft_Maui_Graphics_Color_Microsoft_Maui_Controls_ResourceDictionary_GoogleCapsuleGradientMid_Dark();
			this["GoogleCapsuleGradientBottom_Dark"] = global::CharitySync.Resources.Styles.Colors.__ResourceContributor__.__Microsoft_Maui_Graphics_Color_Microsoft_Maui_Controls_ResourceDictionary_GoogleCapsuleGradientBottom_Dark();
			this["GoogleToggleOffSurfaceColor_Dark"] = global::CharitySync.Resources.Styles.Colors.__ResourceContributor__.__Microsoft_Maui_Graphics_Color_Microsoft_Maui_Controls_ResourceDictionary_GoogleToggleOffSurfaceColor_Dark();
			this["GoogleToggleOffBorderColor_Dark"] = global::CharitySync.Resources.Styles.Colors.__ResourceContributor__.__Microsoft_Maui_Graphics_Color_Microsoft_Maui_Controls_ResourceDictionary_GoogleToggleOffBorderColor_Dark();
			this["ToggleThumbGradientTop_Dark"] = global::CharitySync.Resources.Styles.Colors.__ResourceContributor__.__Microsoft_Maui_Graphics_Color_Microsoft_Maui_Controls_ResourceDictionary_ToggleThumbGradientTop_Dark();
			this["ToggleThumbGradientBottom_Dark"] = global::CharitySync.Resources.Styles.Colors.__ResourceContributor__.__Microsoft_Maui_Graphics_Color_Microsoft_Maui_Controls_ResourceDictionary_ToggleThumbGradientBottom_Dark();
		}
	}
}
#pragma warning restore
