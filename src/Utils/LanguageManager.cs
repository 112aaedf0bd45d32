/*
 * Keeps the UI language as a culture code and swaps the WPF resource dictionary that holds the
 * localized strings. Initialize must run once at startup to load the saved or default dictionary.
 * SwitchLanguage then replaces that dictionary and stores the new code in Config. String lookups
 * read the application resources, so they follow whichever dictionary is merged at the time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace AIDesktopTools.Utils
{
    public static class LanguageManager
    {
        public const string Chinese = "zh-CN";
        public const string English = "en-US";
        private static string _currentLanguage = English;

        public static string CurrentLanguage
        {
            get => _currentLanguage;
            private set => _currentLanguage = value;
        }

        public static event Action LanguageChanged;

        public static void Initialize()
        {
            string savedLang = Config.get().Language;
            if (!string.IsNullOrEmpty(savedLang))
            {
                _currentLanguage = savedLang;
            }
            ApplyLanguage(_currentLanguage);
        }

        public static void SwitchLanguage(string languageCode)
        {
            // Switching to the current code returns early without loading anything, which is why
            // Initialize has to do the first load.
            if (_currentLanguage == languageCode) return;
            _currentLanguage = languageCode;
            ApplyLanguage(languageCode);
            Config.get().Language = languageCode;
            Config.save();
        }

        private static void ApplyLanguage(string languageCode)
        {
            // Invoke is synchronous, so the dictionary swap and the LanguageChanged handlers
            // finish on the UI thread before SwitchLanguage saves the config.
            Application.Current.Dispatcher.Invoke(() =>
            {
                var dictionaries = Application.Current.Resources.MergedDictionaries.ToList();

                ResourceDictionary oldLangDict = null;
                foreach (var dict in dictionaries)
                {
                    // Only the first merged dictionary whose source contains "Languages/Strings."
                    // is removed; all other merged dictionaries are kept.
                    if (dict.Source != null && dict.Source.OriginalString.Contains("Languages/Strings."))
                    {
                        oldLangDict = dict;
                        break;
                    }
                }

                if (oldLangDict != null)
                {
                    Application.Current.Resources.MergedDictionaries.Remove(oldLangDict);
                }

                var newLangDict = new ResourceDictionary
                {
                    Source = new Uri($"Resources/Languages/Strings.{languageCode}.xaml", UriKind.Relative)
                };

                Application.Current.Resources.MergedDictionaries.Add(newLangDict);

                LanguageChanged?.Invoke();
            });
        }

        public static string GetString(string key)
        {
            var resource = Application.Current.TryFindResource(key);
            // A missing key, or a resource that is not a string, returns the key itself.
            return resource as string ?? key;
        }

        public static string GetString(string key, params object[] args)
        {
            // If the key is missing, the key text itself is used as the format string.
            string format = GetString(key);
            return string.Format(format, args);
        }
    }
}
