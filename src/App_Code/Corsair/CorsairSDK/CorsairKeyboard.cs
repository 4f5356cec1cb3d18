/*
 * Wraps one Corsair keyboard reached through the iCUE SDK calls in CorsairApi. It connects, tracks
 * the session state that the SDK reports, and paints every LED of the first keyboard found in one
 * color. Connect calls CorsairConnect on a worker task and then polls the state field that the SDK
 * callback writes, and TryConnectAsync polls the same field on the form's scheduler. The keyboard
 * id and the LED positions are read from the SDK on first use and cached, so their first read
 * happens inside SetColor. SetLayoutColor adds a settings and connection check and records in
 * State which layout's color is shown.
 */
using System;
using System.Threading.Tasks;
using System.Runtime.InteropServices;
using System.Diagnostics;
using LayoutIndicator.Forms;
using LayoutIndicator.Helpers;
using System.Drawing;
using static App_Code.Corsair.CorsairLib.CorsairApi;
using App_Code.Corsair.CorsairSDK;
using LayoutIndicator.Properties;
using System.Windows.Forms;

namespace App_Code.Corsair.CorsairSDK
{
    /// <summary>
    /// Подключенная клавиатура
    /// </summary>
    class CorsairKeyboard
    {
        /// <summary>
        /// Sends text to MainForm.Log under the "CorsairKeyboard" source name; being static, it is
        /// shared by every instance.
        /// </summary>
        public static Action<String> log = text => { MainForm.Log(text, "CorsairKeyboard"); };

        /// <summary>
        /// Holds the layout index last painted; in this class only SetLayoutColor reads and writes
        /// it.
        /// </summary>
        public readonly IndicatorState State = new IndicatorState();

        public CorsairKeyboard()
        {
            // The delegate handed to CorsairConnect is kept in a field, so it stays reachable as
            // long as this instance does while native code may still call it.
            stateChangedHandler = new CorsairSessionStateChangedHandler(StateChangedHandler);
        }

        /// <summary>
        /// Reads only the stored state field, which the SDK callback and Disconnect update; no SDK
        /// call is made.
        /// </summary>
        public bool isConnected()
        {
            log($"isConnected. state = {state}");
            if (state == CorsairSessionState.CSS_Connected)
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Filled on first read and not reset by Connect or Disconnect, so the cached values
        /// outlive a reconnection.
        /// </summary>
        private String cachedId;
        private CorsairLedPosition[] cachedLedPositions;
        /// <summary>
        /// Written by the SDK callback and by Disconnect; it starts as CSS_Invalid, the enum's zero
        /// value.
        /// </summary>
        private CorsairSessionState state;
        private CorsairSessionStateChangedHandler stateChangedHandler;
        public bool isNeedFirstLightOn;

        private CorsairLedPosition[] ledPositions
        {
            get
            {
                if (cachedLedPositions == null)
                {
                    loadLedPosition();
                }
                return cachedLedPositions;
            }
        }

        /// <summary>
        /// Null or empty counts as not loaded, so each read retries the device lookup until a
        /// keyboard id is stored.
        /// </summary>
        public string id
        {
            get
            {
                if (String.IsNullOrEmpty(cachedId))
                {
                    loadKeyboardId();
                }
                return cachedId;
            }
        }

        private void loadLedPosition()
        {
            int size = 0;
            // CorsairLedPosition is a uint followed by two doubles, so with sequential layout it
            // marshals as 4 + 4 padding + 8 + 8 = 24 bytes, and the buffer holds 24 * 512 = 12288
            // bytes.
            var ledPositionSize = Marshal.SizeOf<CorsairLedPosition>();
            IntPtr unmanagedArray = Marshal.AllocHGlobal(ledPositionSize * CORSAIR_DEVICE_LEDCOUNT_MAX);
            IntPtr ptr = unmanagedArray;

            try
            {
                // Reading id here may itself query the SDK for devices; the SDK writes the number
                // of positions it filled into size.
                CorsairError ret = CorsairGetLedPositions(id, CORSAIR_DEVICE_LEDCOUNT_MAX, unmanagedArray, ref size);
                // On an error nothing is cached, so the next access asks the SDK again.
                if (ret != CorsairError.Success)
                {
                    throw new Exception($"CorsairGetLedPositions: {ret}");
                }
                cachedLedPositions = new CorsairLedPosition[size];
                for (int i = 0; i < size; i++)
                {
                    // ledPositions returns the array assigned just above, so the getter does not
                    // load again; ptr moves by the marshaled struct size after each read.
                    ledPositions[i] = Marshal.PtrToStructure<CorsairLedPosition>(ptr);
                    ptr = IntPtr.Add(ptr, ledPositionSize);
                }
            }
            finally
            {
                // Runs on every path, including the throw above, so the buffer is never kept.
                Marshal.FreeHGlobal(unmanagedArray);
            }
        }

        public void loadKeyboardId()
        {
            log($"loadKeyboardId");
            
            Int32 size = 0;
            var deviceInfoSize = Marshal.SizeOf<CorsairDeviceInfo>();
            // Room for 64 entries, the device count constant, each of the marshaled
            // CorsairDeviceInfo size.
            var unmanagedArray = Marshal.AllocHGlobal(deviceInfoSize * CORSAIR_DEVICE_COUNT_MAX);
            var deviceFilter = new CorsairDeviceFilter(CorsairDeviceType.CDT_Keyboard);
            var ptr = unmanagedArray;

            try
            {
                CorsairGetDevices(deviceFilter, CORSAIR_DEVICE_COUNT_MAX, unmanagedArray, ref size);
                CorsairDeviceInfo[] devices = new CorsairDeviceInfo[size];
                if (size == 0)
                {
                    log($"size: {size}; Клавиатура не найдена");
                    // This throw and any other one inside the try are replaced by the catch with a
                    // single "No devices found" exception.
                    throw new Exception();
                }
                else
                {
                    for (int i = 0; i < size; i++)
                    {
                        devices[i] = Marshal.PtrToStructure<CorsairDeviceInfo>(ptr);
                        ptr = IntPtr.Add(ptr, deviceInfoSize);
                    }
                }

                // When several keyboards are listed, the one the SDK reports first is used.
                var firstKeyboard = devices[0];
                this.cachedId = firstKeyboard.id;
            }
            catch (Exception)
            {
                throw new Exception("No devices found");
            }
            finally
            {
                Marshal.FreeHGlobal(unmanagedArray);
            }
        }

        

        /// <summary>
        /// Every reported state is stored, so a session the SDK reports lost or closed reads as not
        /// connected and Connect connects again. Disconnect sets CSS_Closed itself.
        /// </summary>
        private void StateChangedHandler(IntPtr context, ref CorsairSessionStateChanged eventData)
        {
            this.state = eventData.state;
        }

        public System.Threading.Tasks.Task<bool> TryConnectAsync()
        {
            var tcs = new TaskCompletionSource<bool>();
            var tryCount = 0u;
            // Checks the state every 500 ms, and the callback returns true once it has set the
            // task result. tryCount is compared before it increments, so the values 0 to 7 give
            // eight checks, and the eighth failed check sets false.
            LayoutIndicator.Forms.MainForm.Scheduler.ScheduleRepeating(() =>
            {
                if (state == CorsairSessionState.CSS_Connected)
                {
                    log("connect true");
                    tcs.SetResult(true);
                    return true;
                }
                else
                {
                    if (tryCount++ == 7)
                    {
                        log("connect false");
                        tcs.SetResult(false);
                        return true;
                    }
                }
                return false;
            }, 500);
            return tcs.Task;

        }

        public void Connect(Action success = null, Action fail = null)
        {
            log($"Connect. state = {state}");
            // When already connected, success runs at once on the caller's thread and no SDK call
            // is made.
            if (state == CorsairSessionState.CSS_Connected)
            {
                success?.Invoke();
                isConnectDo = false;
                return;
            }

            try
            {
                // Set before the task starts; each exit inside the task and the fault continuation
                // clear it.
                isConnectDo = true;
                // The catch below covers only starting the task. An exception thrown inside the
                // task body reaches the continuation, which fails the attempt.
                Task.Run(() =>
                {
                    // The loop below waits for the callback to report CSS_Connected.
                    var connectResult = CorsairConnect(stateChangedHandler, IntPtr.Zero);
                    log($"connectResult: {connectResult}");
                    if (connectResult != CorsairError.Success)
                    {
                        // fail and success run on the worker thread, not on the caller's thread.
                        fail?.Invoke();
                        isConnectDo = false;
                        return;
                    }

                    uint count = 0;
                    // Waits in 500 ms steps. count is checked before it increments, so the check
                    // after the eighth delay, about four seconds in, gives up.
                    while (state != CorsairSessionState.CSS_Connected)
                    {
                        Task.Delay(500).Wait();
                        if (count++ >= 7)
                        {
                            log("connect false");
                            fail?.Invoke();
                            isConnectDo = false;
                            return;
                        }
                    }
                    log("connect true");
                    isConnectDo = false;
                    success?.Invoke();
                }).ContinueWith(task =>
                {
                    log($"Ошибка при соединении с клавиатурой: {task.Exception.InnerException.Message}");
                    fail?.Invoke();
                    isConnectDo = false;
                }, TaskContinuationOptions.OnlyOnFaulted);
            }
            catch (Exception e)
            {
                MessageBox.Show($"Error on connect to Corsair keyboard.");
                log($"Ошибка при соединении с клавиатурой: {e.Message}; {e.StackTrace}");
                fail?.Invoke();
            }
        }

        public bool Connect_old()
        {
            return false;
        }

        /// <summary>
        /// Returns false without calling the SDK unless the stored state is CSS_Connected.
        /// </summary>
        public bool Disconnect()
        {
            try
            {
                log($"Disconnect. state = {state}");
                if (state != CorsairSessionState.CSS_Connected)
                {
                    return false;
                }
                var disconnectResult = CorsairDisconnect();
                log($"disconnectResult. {disconnectResult}");
                if (disconnectResult == CorsairError.Success)
                {
                    state = CorsairSessionState.CSS_Closed;
                }
                log($"state = {state}");
                return disconnectResult == CorsairError.Success;
            }
            catch (Exception e)
            {
                log($"Ошибка разрыве соединения с клавиатурой: {e.Message}; {e.StackTrace}");
                return false;
            }
        }

        /// <summary>
        /// Установка цвета клавиатуры
        /// </summary>
        /// <param name="color"></param>
        /// <returns></returns>
        public bool SetColor(System.Drawing.Color color)
        {
            log($"SetColor. {color}");
            try
            {
                // Reading ledPositions may load them and, through id, the keyboard id; any failure
                // there is caught below and yields false.
                int size = ledPositions.Length;
                CorsairLedColor ledColor = new CorsairLedColor();
                // A default CorsairLedColor is written into a byte array, then read back through a
                // pointer into each element of ledColors.
                byte[] byteArray = new byte[System.Runtime.CompilerServices.Unsafe.SizeOf<CorsairLedColor>()];
                System.Runtime.CompilerServices.Unsafe.WriteUnaligned(ref byteArray[0], ledColor);
                unsafe
                {
                    fixed (byte* ptr = byteArray)
                    {
                        CorsairLedColor* ledColorPtr = (CorsairLedColor*)ptr;
                        CorsairLedColor[] ledColors = new CorsairLedColor[size];
                        for (int i = 0; i < size; i++)
                        {
                            ledColors[i] = *ledColorPtr;
                        }

                        // Each element then gets the id of the LED at the same index plus the
                        // color's bytes, so one color goes to every LED the SDK listed; for
                        // example, Color.Red gives r 255, g 0, b 0, a 255.
                        for (int i = 0; i < ledColors.Length; i++)
                        {
                            var ledId = new CorsairLedId(ledPositions[i].id);
                            ledColors[i] = new CorsairLedColor(ledId, color.R, color.G, color.B, color.A);
                        }
                        // The array stays pinned only while CorsairSetLedColors runs; the result
                        // is true only on Success.
                        fixed (CorsairLedColor* ledColorsPtr = ledColors)
                        {
                            return CorsairSetLedColors(id, ledColors.Length, (IntPtr)ledColorsPtr) == CorsairError.Success;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                log($"Ошибка при установке цвета клавиатуры: {e.Message}; {e.StackTrace}");
                return false;
            }
        }

        public bool SetLayoutColor(uint layoutIndex, System.Drawing.Color color)
        {
            // Returns false without painting when Corsair support is off in the settings or the
            // session is not connected.
            if (!Settings.Default.isCorsairSupport || !isConnected()) return false;

            // When State reports this layout index as already shown, no SDK call is made and false
            // is returned.
            if (State.IsLayoutShowed(layoutIndex))
            {
                return false;
            }

            // Recorded only when SetColor succeeds, so a failed layout is sent again on the next
            // call.
            bool isSet = SetColor(color);
            if (isSet)
            {
                State.ShowedLayoutIndex = (int)layoutIndex;
            }
            return isSet;
        }

        public bool isConnectDo;
    }
}
