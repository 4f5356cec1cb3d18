/*
 * Keeps six independent static reasons for suppressing the layout indicator; callers raise or
 * clear each flag, and IsBlocked reports whether any of them is raised. Each setter logs only when
 * a flag is set to true, so clearing a flag is silent.
 */
using System;
using LayoutIndicator.Forms;

namespace LayoutIndicator.App_Code.Helpers {
	public static class IndicatorBlocker {
		static bool _byExcludeList = false;
		static bool _byFullScreen  = false;
		static bool _bySysKeyDown  = false;
		static bool _byAppStart    = false;
		static bool _bySettingsRefresh = false;
		static bool _byAppClose    = false;

		/// <summary>
		/// Public and replaceable, so the logging target can be swapped; by default it tags every
		/// message with the class name.
		/// </summary>
		public static Action<string> log = text => MainForm.Log(text, "IndicatorBlocker");

		public static bool isByExcludeList
		{ get => _byExcludeList; set {
				if(value) log($"isByExcludeList {value}");
				_byExcludeList = value;
			}
		}

		public static bool isByFullScreen
		{ get => _byFullScreen; set {
				if(value) log($"isByFullScreen {value}");
				_byFullScreen = value;
			}
		}

		public static bool isBySystemKeyDown
		{ get => _bySysKeyDown; set {
				if(value) log($"isBySystemKeyDown {value}");
				_bySysKeyDown = value;
			}
		}

		public static bool isByAppStart
		{
			get => _byAppStart;
			set {
				if (value) log($"isByAppStart {value}");
				_byAppStart = value;
			}
		}

		public static bool isBySettingRefresh
		{
			get => _bySettingsRefresh;
			internal set {
				if (value) log($"isBySettingRefresh {value}");
				_bySettingsRefresh = value;
			}
		}

		public static bool isByAppClose
		{
			get => _byAppClose;
			internal set {
				if (value) log($"isByAppClose {value}");
				_byAppClose = value;
			}
		}

		/// <summary>
		/// True when at least one of the six flags is set; each true read also logs all six, which
		/// shows which reason is holding the indicator back.
		/// </summary>
		public static bool IsBlocked {
			get {
				var result = isByExcludeList || isBySystemKeyDown || isByFullScreen || isByAppStart || isBySettingRefresh || isByAppClose;
				if (result) {
					log($"IsBlocked; isByFullScreen: {isByFullScreen}; isByExcludeList: {isByExcludeList}; isBySystemKeyDown: {isBySystemKeyDown}; isByAppStart: {isByAppStart}; isBySettingRefresh: {isBySettingRefresh}; isByAppClose: {isByAppClose}");
				}
				return result;
			}
		}

		/// <summary>
		/// Checks only the exclusion-list and full-screen reasons, and logs on every read, true or
		/// false.
		/// </summary>
		public static bool IsByFullscreenOrExcludeList {
			get {
				log($"IsByFullscreenOrExcludeList; isByFullScreen: {isByFullScreen}; isByExcludeList: {isByExcludeList}");
				return isByExcludeList || isByFullScreen;
			}
		}
	}
}
