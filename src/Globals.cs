/*
 * Holds application-wide state: the logger, the options, the report callback and the active string
 * resource dictionary.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace DuplicatePhotoRemover
{
    public static class Globals
    {
        public static Logger logger;
        public static Options options;

        public static Action<String> _report;

        /// <summary>
        /// Does nothing until a window assigns _report, so messages reported before that are
        /// dropped.
        /// </summary>
        public static void Report(string txt)
        {
            if (_report != null)
            {
                _report(txt);
            }
        }
        /// <summary>
        /// Loads the Russian strings for "ru" and the English ones for any other code. The new
        /// dictionary replaces slot 0, or is added when the list is empty.
        /// </summary>
        public static void SetLanguageDictionary(string lang)
        {
           
            ResourceDictionary dict = new ResourceDictionary();
            switch (lang)
            {
                case "en":
                    dict.Source = new Uri("..\\lang\\StringResources.xaml", UriKind.Relative);
                    break;
                case "ru":
                    dict.Source = new Uri("..\\lang\\StringResources.ru.xaml", UriKind.Relative);
                    break;
                default:
                    dict.Source = new Uri("..\\lang\\StringResources.xaml", UriKind.Relative);
                    break;
            }
            if (Application.Current.Resources.MergedDictionaries.Count > 0)
                Application.Current.Resources.MergedDictionaries[0] = dict;
            else
                Application.Current.Resources.MergedDictionaries.Add(dict);
        }

        /// <summary>
        /// Always reads slot 0, so SetLanguageDictionary must run first. A value that is not a
        /// string gives null.
        /// </summary>
        public static string GetString(string txt)
        {
            return Application.Current.Resources.MergedDictionaries[0][txt] as string;
            
        }
    }
}
