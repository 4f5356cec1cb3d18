/*
 * Colors the Windows taskbar for the current keyboard layout in one of two ways: through
 * TaskbarAeroWorker requests, or by placing a solid ColorForm behind each taskbar window.
 * SetLayoutColor chooses the way from the settings and the layout. Both ways share State, which
 * remembers the last layout drawn so that repeat calls can skip repainting. Backing forms in
 * MainForm.taskbarColorFormList are matched to taskbars in TaskbarCollection by list position.
 * ReturnOldTransparency restores the value saved by InitOldTransparency when it is given no value.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using LayoutIndicator.App_Code.Common;
using LayoutIndicator.Common;
using LayoutIndicator.Forms;
using LayoutIndicator.Properties;
using LayoutIndicator.Helpers;

namespace LayoutIndicator.App_Code.Helpers {
	public class TaskbarIndicator {
		private static readonly TaskbarAeroWorker Aero = new TaskbarAeroWorker();
		private static readonly Action<string> Log = text => MainForm.Log(text, "TaskbarIndicator");
		public static readonly IndicatorState State = new IndicatorState();

		static int oldTransparency;

		/// <summary>
		/// Stores the transparency that ReturnOldTransparency restores by default; until this runs,
		/// the stored value is 0.
		/// </summary>
		public static void InitOldTransparency(int transparency) {
			oldTransparency = transparency;
		}

		/// <summary>
		/// Возвращает признак доступности Aero-раскраски панели задач.
		/// Если Windows/DWM недоступны или SetWindowCompositionAttribute отсутствует,
		/// возвращает false, чтобы приложение могло перейти на запасной способ раскраски.
		/// </summary>
		public static bool IsAeroSupported() {
			try {
				var osVersionBeforeShim = MainForm.GetRealWindowsVersion();
				if (osVersionBeforeShim.Major < 6) {
					Log($"Aero недоступен: версия Windows {osVersionBeforeShim}");
					return false;
				}

				if (TaskbarCollection.Count() == 0) {
					Log("Aero недоступен: не найдены окна панели задач");
					return false;
				}

				var user32 = NativeMethods.GetModuleHandle("user32.dll");
				// Looks the export up with GetProcAddress instead of calling it, so a missing
				// function gives a false result rather than an exception.
				if (user32 == IntPtr.Zero || NativeMethods.GetProcAddress(user32, "SetWindowCompositionAttribute") == IntPtr.Zero) {
					Log("Aero недоступен: SetWindowCompositionAttribute не найден");
					return false;
				}

				// Проверяем текущее состояние DWM. Если композиция выключена/не подходит,
				// работать через Aero не стоит: пользователь должен получить форм-раскраску.
				bool isCompositionEnabled;
				int hr = NativeMethods.DwmIsCompositionEnabled(out isCompositionEnabled);
				if (hr != NativeMethods.S_OK) {
					Log($"Aero недоступен: DwmIsCompositionEnabled вернул код {hr}");
					return false;
				}

				Log($"Проверка поддержки Aero: Windows={osVersionBeforeShim}; DWM={isCompositionEnabled}");
				// Reached only when every earlier check has passed; the result is then the current
				// DWM composition state.
				return isCompositionEnabled;
			}
			catch (DllNotFoundException ex) {
				Log("Aero недоступен: " + ex.GetType().Name + ": " + ex.Message);
				return false;
			}
			catch (EntryPointNotFoundException ex) {
				Log("Aero недоступен: " + ex.GetType().Name + ": " + ex.Message);
				return false;
			}
			catch (Exception ex) {
				Log("Ошибка при проверке поддержки Aero: " + ex.Message + "; " + ex.InnerException?.Message + "; " + ex.StackTrace);
				return false;
			}
		}

		/// <summary>
		/// Возвращает старый сохренённый цвет таксбарам
		/// </summary>
		public static void ReturnOldTransparency(int newTransparency = -1) {
			// -1 means use the saved value: ReturnOldTransparency() applies oldTransparency to
			// every taskbar, while setZeroTransparency passes 0, which is applied as given.
			TaskbarCollection.Map(taskbar => taskbar.SetTrancparency(newTransparency == -1 ? oldTransparency : newTransparency));
		}

		public static void setZeroTransparency() {
			ReturnOldTransparency(0);
		}

		/// <summary>
		/// Выключает Aero таксбаров
		/// </summary>
		public static void turnOffAero() {
			// turnOffAero and StopAero both send the worker a null color and differ only in the
			// flag passed with it.
			Aero.Request(null, false);
		}

		/// <summary>
		/// Выключает Aero таксбаров и возвращает старый цвет таксбарам
		/// </summary>
		public static void off() {
			// Aero is turned off first, and then the saved transparency is put back on the
			// taskbars.
			turnOffAero();
			ReturnOldTransparency();
		}

		internal static void StopAero() {
			Aero.Request(null, true);
		}

		/// <summary>
		/// Скрывает полосы за таксбарами
		/// </summary>
		public static void hideColorForm() {
			foreach (var cf in MainForm.taskbarColorFormList) {
				cf?.Hide();
			}
		}

		/// <summary>
		/// Красит форму под таксбаром и перемещает форму за таксбар
		/// color - цвет перекрашивания
		/// </summary>
		public static void PaintTaskbarListWithForm(Color color) {
			try {
				MainForm.mainForm()?.EnsureTaskbarColorFormsInitialized();
				// Forms and taskbars are paired by position: form i backs taskbar i. Forms with no
				// taskbar at their index, and null entries, are skipped.
				foreach (var entry in MainForm.taskbarColorFormList.Select((value, index) => new { value, index })) {
					if (!TaskbarCollection.IsValidIndex(entry.index) || entry.value == null)
						continue;
					var colorForm = entry.value;
					var taskbarWindow = TaskbarCollection.ByIndex(entry.index);
					// A form already on its taskbar is not moved; otherwise it is hidden first and
					// then moved onto the taskbar at the same index.
					if (!colorForm.IsOnTaskBar(taskbarWindow)) {
						colorForm.Hide();
						entry.value.moveOnTaskBar(TaskbarCollection.ByIndex(entry.index));
					}
					entry.value.BackColor = color;
					// Повторно поднимаем backing-форму в нужный Z-порядок даже на pre-Aero Windows,
					// иначе раскраска становится видимой, но перестает реагировать на клики по трею.
					entry.value.PlaceAsTaskbarBacking(taskbarWindow, true);
					// Invalidate requests a repaint so that the new BackColor is drawn.
					entry.value.Invalidate();
					LogTaskbarFormState("PaintTaskbarListWithForm", entry.index, entry.value, taskbarWindow);
				}
			}
			catch (Exception ex) {
				Log("Ошибка при перекрашивании и перемещении форм за таксбарами: " + ex.Message + "; " + ex.InnerException?.Message + "; " + ex.StackTrace);
			}
		}

		/// <summary>
		/// Диагностический дамп состояния всех форм-подложек.
		/// </summary>
		public static void DumpTaskbarFormsState(string reason) {
			try {
				// The header and footer are always logged, but the per-form lines from
				// LogTaskbarFormState appear only when a debugger is attached.
				Log($"TaskbarFormsDump start. reason={reason}; forms={MainForm.taskbarColorFormList.Count}; taskbars={TaskbarCollection.Count()}; isUseAero={Settings.Default.isUseAero}; isPaintTaskbar={Settings.Default.isPaintTaskbar}; screenRect={Settings.Default.isScreenRect}; screenLabel={Settings.Default.isScreenLabel}");
				foreach (var entry in MainForm.taskbarColorFormList.Select((value, index) => new { value, index })) {
					if (!TaskbarCollection.IsValidIndex(entry.index)) {
						Log($"TaskbarFormsDump item. reason={reason}; index={entry.index}; validTaskbar=false; formNull={entry.value == null}");
						continue;
					}

					LogTaskbarFormState(reason, entry.index, entry.value, TaskbarCollection.ByIndex(entry.index));
				}
				Log($"TaskbarFormsDump end. reason={reason}");
			}
			catch (Exception ex) {
				Log("Ошибка при диагностике форм панели задач: " + ex.Message + "; " + ex.InnerException?.Message + "; " + ex.StackTrace);
			}
		}

		/// <summary>
		/// Заново размещает существующие backing-формы под актуальными таргетами.
		/// Используется после Windows-событий, когда таргет мог измениться или временно пропасть.
		/// </summary>
		public static void PlaceTaskbarBackingForms(string reason) {
			try {
				// Backing forms are repositioned only in form mode: painting must be on, Aero must
				// be off, and the current layout must not have indication disabled.
				if (!Settings.Default.isPaintTaskbar || Settings.Default.isUseAero) {
					Log($"Skip PlaceTaskbarBackingForms. reason={reason}; isPaintTaskbar={Settings.Default.isPaintTaskbar}; isUseAero={Settings.Default.isUseAero}");
					return;
				}

				if (LayoutIndicator.Helpers.IndicationManager.IsDisabledForLayout((uint)MainForm.currentLayoutIndex)) {
					Log($"Skip PlaceTaskbarBackingForms. reason={reason}; layoutIndex={MainForm.currentLayoutIndex}; layoutDisabled=True");
					return;
				}

				foreach (var entry in MainForm.taskbarColorFormList.Select((value, index) => new { value, index })) {
					if (!TaskbarCollection.IsValidIndex(entry.index))
						continue;

					var taskbarWindow = TaskbarCollection.ByIndex(entry.index);
					// Unlike PaintTaskbarListWithForm, this neither creates forms nor changes
					// their color; it only re-places the existing ones and repaints them.
					entry.value.PlaceAsTaskbarBacking(taskbarWindow, true);
					entry.value.Invalidate();
					LogTaskbarFormState("PlaceTaskbarBackingForms " + reason, entry.index, entry.value, taskbarWindow);
				}
			}
			catch (Exception ex) {
				Log("Ошибка при размещении форм панели задач: " + ex.Message + "; " + ex.InnerException?.Message + "; " + ex.StackTrace);
			}
		}

		private static void LogTaskbarFormState(string reason, int index, ColorForm form, Window taskbarWindow) {
			// Reads native window state on every call, so it does nothing unless a debugger is
			// attached.
			if (!Debugger.IsAttached)
				return;

			if (form == null) {
				Log($"TaskbarFormState. reason={reason}; index={index}; form=null");
				return;
			}

			// Window handle queries run only for forms whose handle exists; otherwise the parent
			// and styles are logged as zero.
			var parent = form.IsHandleCreated ? NativeMethods.GetParent(form.Handle) : IntPtr.Zero;
			var style = form.IsHandleCreated ? NativeMethods.GetWindowLong(form.Handle, NativeMethods.GWL_STYLE) : 0;
			var exStyle = form.IsHandleCreated ? NativeMethods.GetWindowLong(form.Handle, NativeMethods.GWL_EXSTYLE) : 0;
			var taskbarSize = taskbarWindow.Size;

			Log($"TaskbarFormState. reason={reason}; index={index}; handle=0x{form.Handle.ToInt64():X}; parent=0x{parent.ToInt64():X}; taskbar=0x{taskbarWindow.Handle.ToInt64():X}; " +
				$"visible={form.Visible}; topMost={form.TopMost}; enabled={form.Enabled}; bounds={form.Left},{form.Top},{form.Width},{form.Height}; " +
				$"taskbarBounds={taskbarSize.Left},{taskbarSize.Top},{taskbarSize.Width},{taskbarSize.Height}; " +
				$"style=0x{style:X}; exStyle=0x{exStyle:X}; backColor={form.BackColor.ToArgb():X8}; opacity={form.Opacity:0.###}");
		}

		/// <summary>
		/// Возвращает формам-подложкам постоянный backing-режим.
		/// </summary>
		public static void RestoreBackingZOrder() {
			try {
				// In Aero mode the backing forms are left untouched.
				if (Settings.Default.isUseAero)
					return;

				MainForm.mainForm()?.EnsureTaskbarColorFormsInitialized();
				foreach (var entry in MainForm.taskbarColorFormList.Select((value, index) => new { value, index })) {
					if (!TaskbarCollection.IsValidIndex(entry.index))
						continue;

					var taskbarWindow = TaskbarCollection.ByIndex(entry.index);
					entry.value.EnsureTaskbarBackingMode();
					entry.value.PlaceBehindTaskbar(taskbarWindow, false);
				}
			}
			catch (Exception ex) {
				Log("Ошибка при восстановлении порядка форм за таскбарами: " + ex.Message + "; " + ex.InnerException?.Message + "; " + ex.StackTrace);
			}
		}

		/// <summary>
		/// Перекрашивает панель задач текущим цветом раскладки.
		/// Если раскраска не нужна для раскладки, выключает Aero и закрывает формы.
		/// </summary>
		public static void SetLayoutColor(uint layoutIndex, Color color) {
			// A disabled layout turns Aero off, restores the saved transparency and hides the
			// forms. It is then recorded in State as the layout shown, without going through the
			// State checks below.
			if (LayoutIndicator.Helpers.IndicationManager.IsDisabledForLayout(layoutIndex)) {
				off();
				hideColorForm();
				State.ShowedLayoutIndex = (int)layoutIndex;
				return;
			}

			// With painting off, only Aero is turned off, and State is left unchanged.
			if (!Settings.Default.isPaintTaskbar) {
				turnOffAero();
				return;
			}

			// Aero is used only when it is chosen in settings and the reported Windows major
			// version is 6 or later; otherwise the backing forms are painted.
			if (Settings.Default.isUseAero && Environment.OSVersion.Version.Major >= 6) {
				// Packs the color with alpha in the top byte, followed by blue, green and red:
				// A=255, R=0x10, G=0x20, B=0x30 gives 0xFF302010.
				int argbAero = (color.A << 24) | (color.B << 16) | (color.G << 8) | color.R;
				Aero.Request(argbAero, false);
				// The Aero request is sent on every call, but the forms are hidden only when State
				// does not already record this layout as shown.
				if (!State.IsLayoutShowed(layoutIndex)) {
					hideColorForm();
				}
			}
			else {
				turnOffAero();
				// In form mode, a layout already recorded as shown is not repainted, and State is
				// left as it is.
				if (State.IsLayoutShowed(layoutIndex))
					return;
				PaintTaskbarListWithForm(color);
			}

			State.ShowedLayoutIndex = (int)layoutIndex;
		}

		public static void hideAll() {
			foreach (var cf in MainForm.taskbarColorFormList) {
				cf?.Hide();
			}
		}

		/// <summary>
		/// Closes the forms rather than hiding them; null entries are skipped.
		/// </summary>
		internal static void closeAll() {
			foreach (var cf in MainForm.taskbarColorFormList) {
				cf?.Close();
			}
		}
	}
}
