/*
 * Draws the tray icon for the current layout, either as a flag bitmap or as a template bitmap
 * whose white pixels are recolored. SetLayoutView is the entry point: it skips a layout that State
 * already records as shown, and otherwise calls ChangeFlag or ChangeColor depending on the
 * isShowFlags setting. Both drawing methods build a new icon under the shared _locker, install it
 * on SystemTrayMenu.systrayIcon and dispose the previous one.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using LayoutIndicator.App_Code.Common;
using LayoutIndicator.Common;
using LayoutIndicator.Forms;
using LayoutIndicator.Helpers;
using LayoutIndicator.Properties;
using Color = System.Drawing.Color;

namespace LayoutIndicator.App_Code.Helpers {
	public static class SystrayIcon {
		public static Action<string> log = text => MainForm.Log(text, "SystrayIcon");
		static readonly object _locker = new object();
		public static readonly IndicatorState State = new IndicatorState();
		public static readonly Assembly CurrentAssembly = Assembly.GetExecutingAssembly();
		/// <summary>
		/// Remembers the x-y coordinates of template pixels that were white, because after the
		/// first recolor they are no longer white and could not be found again by color.
		/// </summary>
		public static readonly HashSet<string> WhitePixelList = new HashSet<string>();
		public static readonly Stream IconBitmapStream = CurrentAssembly.GetManifestResourceStream("LayoutIndicator.LayoutIndicatorIcoTemplate.bmp");
		public static readonly Bitmap IconBitmap = new Bitmap(IconBitmapStream);
		public static readonly int IconWidth = IconBitmap.Width;
		public static readonly int IconHeight = IconBitmap.Height;

		public static void ChangeColor(Color color) {
			log("changeSystrayIconColor. color = " + color.ToString());

			if (SystemTrayMenu.systrayIcon == null) {
				log("SystemTrayMenu.systrayIcon is null, return");
				return;
			}

			log("Начали перекраску пикселей");
			lock (_locker) {
				for (int x = 0; x < IconWidth; x++) {
					for (int y = 0; y < IconHeight; y++) {
						var coords = $"{x}-{y}";
						if (WhitePixelList.Contains(coords)) {
							IconBitmap.SetPixel(x, y, color);
						}
						else {
							Color pixel = IconBitmap.GetPixel(x, y);
							// For a pixel read from a bitmap, Color.Name is its ARGB value in hex,
							// so this matches opaque white. When the target color is itself white,
							// the pixel is left unrecorded and is picked up on a later call.
							// Example: a white pixel at 3-4 recolored red is added to the list, so
							// a later call with blue repaints it through the list.
							if(pixel.Name == "ffffffff" && pixel.ToArgb() != color.ToArgb()) {
								WhitePixelList.Add(coords);
								IconBitmap.SetPixel(x, y, color);
							}
						}
					}
				}
				log("Закончили перекраску пикселей");

				// GetHicon makes an unmanaged icon handle that Icon.FromHandle does not own, so a
				// clone is installed and the raw handle is freed with DestroyIcon.
				var iconHandle = IconBitmap.GetHicon();
				using (var icon = Icon.FromHandle(iconHandle)) {
					var newIcon = (Icon)icon.Clone();
					var oldIcon = SystemTrayMenu.systrayIcon.Icon;
					SystemTrayMenu.systrayIcon.Icon = newIcon;
					oldIcon?.Dispose();
					NativeMethods.DestroyIcon(iconHandle);
				}
			}
		}

		public static void ChangeFlag(uint langIndex) {
			log("changeFlag");
			if (SystemTrayMenu.systrayIcon == null) {
				log("SystemTrayMenu.systrayIcon ещё не инициализирована, выходим");
				return;
			}
			Flag flag = FlagUnion.GetFlagByLangIndex(langIndex);
			if (flag.hash.Length == 0) {
				log("Не удалось найти флаг по индексу языка, выходим");
				return;
			}
			log($"SystemTrayMenu.systrayIcon: {SystemTrayMenu.systrayIcon}; flag.bitmap: {flag.bitmap}");
			lock (_locker) {
				var iconHandle = ((Bitmap)flag.bitmap).GetHicon();
				if (SystemTrayMenu.systrayIcon.Icon.Handle != iconHandle) {
					using (var icon = Icon.FromHandle(iconHandle)) {
						var newIcon = (Icon)icon.Clone();
						var oldIcon = SystemTrayMenu.systrayIcon.Icon;
						SystemTrayMenu.systrayIcon.Icon = newIcon;
						oldIcon?.Dispose();
						NativeMethods.DestroyIcon(iconHandle);
					}
				}
			}
			log("Установили иконку-флаг");
		}

		public static void SetLayoutView(uint layoutIndex, Color langColor) {
			if (SystemTrayMenu.systrayIcon == null) {
				log("SetLayoutView: systrayIcon ещё не инициализирована, пропускаем обновление state");
				return;
			}

			if (State.IsLayoutShowed(layoutIndex))
				return;

			if (Settings.Default.isShowFlags) {
				ChangeFlag(layoutIndex);
			} else {
				ChangeColor(langColor);
			}
			State.ShowedLayoutIndex = (int)layoutIndex;
		}

		public static void setText(string text) {
			SystemTrayMenu.systrayIcon.Text = text;
		}
	}
}
