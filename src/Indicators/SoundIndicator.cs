/*
 * Decides whether typing sounds are on, turning them off after too many typed characters or too
 * many seconds since the last layout-switch sound, and back on after enough idle time since the
 * last keystroke. All methods share static timestamps, a character counter and the current layout
 * settings read from MainForm. PlaySwitchSoundIfNeeded plays a layout's switch sound once per
 * newly shown layout, then calls touchOnSwitchTime, which restarts the off-timer and re-enables
 * sound. CheckOffByTime and checkOnByTime act only when called. CopyDllToDataDir writes embedded
 * library DLLs into the data folder for unpackaged installs.
 */
namespace LayoutIndicator.Indicators
{
    using System;
    using System.IO;
    using System.Reflection;
    using System.Threading.Tasks;

    using LayoutIndicator.App_Code.Helpers;
    using LayoutIndicator.Helpers;
    using LayoutIndicator.Forms;

    public static class SoundIndicator
    {
        public static bool IsOn { get; private set; } = true;

        static readonly Action<string> Log = (text) => MainForm.Log(text, "SoundIndicator");

        public static readonly IndicatorState State = new IndicatorState();

        static DateTime onSwitchDateTime;
        /// <summary>
        /// Keystrokes counted since sound was last enabled; reset by touchOnSwitchTime when the
        /// type limit is active and by the idle-based turn-on.
        /// </summary>
        static ulong typingCount = 0;
        /// <summary>
        /// Copy of lastTypingDateTime taken when idle time re-enabled sound; while the two are
        /// equal, no key has been typed since.
        /// </summary>
        static DateTime lastTypingDateTimeOnSoundOn;

        static DateTime lastTypingDateTime;

        public static void On()
        {
            IsOn = true;
        }

        public static void touchOnSwitchTime()
        {
            onSwitchDateTime = DateTime.Now;

            IsOn = true;
            if (MainForm.currentLayoutSettings.isOffSoundAfterType)
                typingCount = 0;
        }
        public static void TouchLastTypingTime()
        {
            lastTypingDateTime = DateTime.Now;

            var layoutSettings = MainForm.currentLayoutSettings;
            if (layoutSettings.isOffSoundAfterType && IsOn)
            {
                // Post-increment compares the old value: with soundOffTypeCount 3, calls see 0 to
                // 3 and pass, and the fifth keystroke (4 > 3) turns sound off, logging typingCount
                // as 5.
                if (typingCount++ > (ulong)layoutSettings.soundOffTypeCount)
                {
                    IsOn = false;

                    Log($"Погасили звук по количеству набранных символов: {typingCount} > {layoutSettings.soundOffTypeCount}");
                }
            }
        }

        public static void CheckOffByTime()
        {
            var layoutSettings = MainForm.currentLayoutSettings;
            if (layoutSettings.isPlaySoundOnType && layoutSettings.isOffSoundAfterTime && IsOn)
            {
                // With no typing since sound came back, the off-timer keeps moving forward, so the
                // countdown starts from the first keystroke after resumption rather than during
                // idle time.
                if (layoutSettings.isOnSoundAfterTime && lastTypingDateTimeOnSoundOn == lastTypingDateTime)
                {
                    onSwitchDateTime = DateTime.Now;
                    return;
                }

                var timeFromLastSwitch = DateTime.Now.Subtract(onSwitchDateTime);
                // Spans over a day skip the seconds cast; an onSwitchDateTime that was never set
                // is DateTime.MinValue, so it lands here and sound goes off.
                if (timeFromLastSwitch.TotalDays > 1)
                {
                    Log("Погасили звук про превышению времени (> 1 дня)");

                    IsOn = false;
                }
                else
                {
                    // Milliseconds are truncated, then integer-divided: 2999 ms gives 2 seconds,
                    // so with soundOffSeconds 3 sound stays on until 3000 ms.
                    ulong secondsFromLastSwitch = (((ulong)DateTime.Now.Subtract(onSwitchDateTime).TotalMilliseconds) / 1000);
                    if (secondsFromLastSwitch >= (ulong)layoutSettings.soundOffSeconds)
                    {
                        Log($"Погасили звук про превышению времени ({DateTime.Now} - {onSwitchDateTime} = {secondsFromLastSwitch}, >= {layoutSettings.soundOffSeconds})");

                        IsOn = false;
                    }
                }
            }
        }
        public static void checkOnByTime()
        {
            var layoutSettings = MainForm.currentLayoutSettings;
            
            if (layoutSettings.isPlaySoundOnType && layoutSettings.isOnSoundAfterTime)
            {
                if (!IsOn)
                {
                    // Resets the timer, the counter and the typing snapshot together, so both
                    // off-rules and the idle check in CheckOffByTime start fresh.
                    var turnSoundOn = new Action(() =>
                    {
                        IsOn = true;
                        onSwitchDateTime = DateTime.Now;
                        lastTypingDateTimeOnSoundOn = lastTypingDateTime;
                        typingCount = 0;
                    });

                    var timeFromLastTyping = DateTime.Now.Subtract(lastTypingDateTime);
                    // A lastTypingDateTime that was never set is DateTime.MinValue, so with no
                    // typing yet, sound is switched on here.
                    if (timeFromLastTyping.TotalDays > 1)
                    {
                        Log("Включаем звук про прошествую времени бездействия (> 1 дня)");
                        
                        turnSoundOn.Invoke();
                    }
                    else
                    {
                        var secondsFromLastTyping = (((ulong)DateTime.Now.Subtract(lastTypingDateTime).TotalMilliseconds) / 1000);
                        if (secondsFromLastTyping >= (ulong)layoutSettings.soundOnSeconds)
                        {
                            Log($"Включаем звук про превышению времени ({DateTime.Now} - {lastTypingDateTime} = {secondsFromLastTyping}, >= {layoutSettings.soundOnSeconds})");
                            
                            turnSoundOn.Invoke();
                        }
                    }

                }
            }
        }
        internal static void CopyDllToDataDir()
        {
            // Packaged installs skip extraction entirely.
            if (FileHelper.isPackagedApp)
                return;
            
            string[] fileNames = { "irrKlang.NET4.dll", "msvcp140.dll", "vcruntime140.dll", "vcruntime140_1.dll" };
            foreach (string fileName in fileNames)
            {
                var filePath = Path.Combine(FileHelper.dataPath, fileName);
                var resourceName = "LayoutIndicator.DllForIrrKlang." + fileName;

                // A file already present is kept as is; only missing files are written from the
                // embedded resources.
                if (!File.Exists(filePath))
                {
                    using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                    using (FileStream fileStream = new FileStream(filePath, FileMode.Create))
                    {
                        stream.CopyTo(fileStream);
                    }
                }
            }
        }
        
        public static void PlaySwitchSoundIfNeeded(uint layoutIndex)
        {
            // A layout already marked as shown plays nothing, so repeated calls for the same
            // layout sound once.
            if (State.IsLayoutShowed(layoutIndex))
            {
                return;
            }

            // Marked before the settings check, so a layout with its switch sound disabled still
            // counts as shown.
            State.ShowedLayoutIndex = (int)layoutIndex;

            var currentLayout = MainForm.EnsureLayoutSettingsStorage().GetByIndex(layoutIndex);
            if (!currentLayout.isPlaySoundOnSwitch)
            {
                return;
            }

            // Runs on the thread pool; touchOnSwitchTime follows PlaySourceSound on that same
            // thread, so the switch time is written off the caller's thread.
            Task.Run(() =>
            {
                MainForm.PlaySourceSound(
                    MainForm.layoutSoundSourceByName(
                        currentLayout.soundSwitchFileKey, true),
                    currentLayout.switchVolume);
                touchOnSwitchTime();
            });
        }
    }
}
