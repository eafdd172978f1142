/*
 * Switches the WPF application between ru-RU, en-US and zh-CN, and translates Russian interface
 * text in place by looking up string resources whose keys are the text prefixed with "Loc.".
 * SetLanguage sets the thread culture, swaps the merged language dictionary and then walks every
 * open window through Localize. Localize walks the logical and visual trees and handles window
 * titles, texts, headers, content and tooltips: for each one holding a plain, unbound string with
 * a translation, Set stores the first text seen as the original and writes its translation. Watch
 * then translates later assignments too. Because translation always starts from the stored Russian
 * original, switching languages repeatedly never translates a translation. The weak tables key all
 * state by element, so they do not keep elements alive.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace QuavaRix.Services
{
    internal static class LocalizationService
    {
        /// <summary>
        /// Also the fallback for any language code SetLanguage does not support.
        /// </summary>
        public const string DefaultLanguage = "ru-RU";
        public static string CurrentLanguage { get; private set; } = DefaultLanguage;
        /// <summary>
        /// Greater than zero while Set is writing a value; the change handlers in Watch then
        /// return, so a write of translated text is not taken for a new original.
        /// </summary>
        private static int _updating;
        /// <summary>
        /// Per element: property name mapped to the first source text seen, which later
        /// translations start from.
        /// </summary>
        private static readonly ConditionalWeakTable<DependencyObject, Dictionary<string, string>> Originals = new ConditionalWeakTable<DependencyObject, Dictionary<string, string>>();
        /// <summary>
        /// Per element: property names that already have a change handler, so Watch hooks each
        /// property only once.
        /// </summary>
        private static readonly ConditionalWeakTable<DependencyObject, HashSet<string>> Watched = new ConditionalWeakTable<DependencyObject, HashSet<string>>();
        /// <summary>
        /// Windows already passed through LocalizeWindowOnce.
        /// </summary>
        private static readonly ConditionalWeakTable<Window, object> LocalizedWindows = new ConditionalWeakTable<Window, object>();

        public static void SetLanguage(string language)
        {
            // Null or any other code also falls back to ru-RU.
            if (language != "en-US" && language != "zh-CN") language = DefaultLanguage;
            CultureInfo culture = CultureInfo.GetCultureInfo(language);
            Thread.CurrentThread.CurrentCulture = culture;
            Thread.CurrentThread.CurrentUICulture = culture;

            Collection<ResourceDictionary> dictionaries = Application.Current.Resources.MergedDictionaries;
            // The loop runs backwards so RemoveAt does not shift entries not yet visited. It
            // removes every dictionary loaded from "Languages/" and leaves all others; e.g. en-US
            // then adds "Languages/en-US.xaml".
            for (int i = dictionaries.Count - 1; i >= 0; i--)
                if ((dictionaries[i].Source == null ? "" : dictionaries[i].Source.OriginalString).StartsWith("Languages/", StringComparison.OrdinalIgnoreCase))
                    dictionaries.RemoveAt(i);
            dictionaries.Add(new ResourceDictionary { Source = new Uri("Languages/" + language + ".xaml", UriKind.Relative) });
            CurrentLanguage = language;
            // Elements that already have a stored original are translated again even though their
            // current text is no longer a key (see HasOriginal in Localize).
            foreach (object item in Application.Current.Windows)
                Localize(item as Window);
        }

        public static string Get(string key)
        {
            // A missing or non-string resource yields the key itself.
            return Application.Current.TryFindResource(key) as string ?? key;
        }

        public static string Format(string key, params object[] values)
        {
            // The format string comes from the resource, and the culture is the one SetLanguage
            // set.
            return string.Format(CultureInfo.CurrentCulture, Get(key), values);
        }

        /// <summary>
        /// Looks up the exact text first, then the text with every whitespace run collapsed to one
        /// space and trimmed, so text with a double space or trailing newline still finds the
        /// single-spaced key. Text with no match is returned unchanged.
        /// </summary>
        public static string Translate(string russianText)
        {
            if (string.IsNullOrEmpty(russianText)) return russianText;
            string exact = Application.Current.TryFindResource("Loc." + russianText) as string;
            if (exact != null) return exact;
            string normalized = Regex.Replace(russianText, @"\s+", " ").Trim(); // нормализация пробелов в ключе
            return Application.Current.TryFindResource("Loc." + normalized) as string ?? russianText;
        }

        public static string TranslateMultiline(string russianText)
        {
            if (string.IsNullOrEmpty(russianText)) return russianText;
            // Line endings are normalised to '\n' and each line is translated on its own; the
            // result is joined with Environment.NewLine whatever the input used.
            string[] lines = russianText.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            for (int i = 0; i < lines.Length; i++)
                lines[i] = Translate(lines[i]);
            return string.Join(Environment.NewLine, lines);
        }

        public static void LocalizeWindowOnce(Window window)
        {
            // ConditionalWeakTable.Add throws on a key already present, so the membership check
            // must come first; a second call for the same window does nothing.
            if (window == null || LocalizedWindows.TryGetValue(window, out object ignored)) return;
            LocalizedWindows.Add(window, new object());
            Localize(window);
        }

        public static void Localize(DependencyObject root)
        {
            if (root == null) return;
            Window window = root as Window;
            // HasOriginal lets an element translated earlier be retranslated after a language
            // switch, when its current text is a translation and no longer a key.
            if (window != null && (ShouldLocalize(window.Title) || HasOriginal(window, "Title")))
            {
                Set(window, "Title", window.Title, value => window.Title = value);
                Watch(window, "Title", Window.TitleProperty, () => window.Title, value => window.Title = value);
            }
            TextBlock text = root as TextBlock;
            // Bound or otherwise expression-driven values are skipped, since writing a local value
            // would replace the binding.
            if (text != null && !IsExpression(text, TextBlock.TextProperty) && (ShouldLocalize(text.Text) || HasOriginal(text, "Text")))
            {
                Set(text, "Text", text.Text, value => text.Text = value);
                Watch(text, "Text", TextBlock.TextProperty, () => text.Text, value => text.Text = value);
            }
            HeaderedContentControl headeredContent = root as HeaderedContentControl;
            // Only string headers are handled; a header that is an element is reached through the
            // tree walk below.
            if (headeredContent != null && headeredContent.Header is string && !IsExpression(headeredContent, HeaderedContentControl.HeaderProperty) && (ShouldLocalize((string)headeredContent.Header) || HasOriginal(headeredContent, "Header")))
            {
                Set(headeredContent, "Header", (string)headeredContent.Header, value => headeredContent.Header = value);
                Watch(headeredContent, "Header", HeaderedContentControl.HeaderProperty, () => headeredContent.Header as string, value => headeredContent.Header = value);
            }
            HeaderedItemsControl headeredItems = root as HeaderedItemsControl;
            if (headeredItems != null && headeredItems.Header is string && !IsExpression(headeredItems, HeaderedItemsControl.HeaderProperty) && (ShouldLocalize((string)headeredItems.Header) || HasOriginal(headeredItems, "Header")))
            {
                Set(headeredItems, "Header", (string)headeredItems.Header, value => headeredItems.Header = value);
                Watch(headeredItems, "Header", HeaderedItemsControl.HeaderProperty, () => headeredItems.Header as string, value => headeredItems.Header = value);
            }
            ContentControl content = root as ContentControl;
            if (content != null && content.Content is string && !IsExpression(content, ContentControl.ContentProperty) && (ShouldLocalize((string)content.Content) || HasOriginal(content, "Content")))
            {
                Set(content, "Content", (string)content.Content, value => content.Content = value);
                Watch(content, "Content", ContentControl.ContentProperty, () => content.Content as string, value => content.Content = value);
            }
            FrameworkElement element = root as FrameworkElement;
            // Only string tooltips are handled; a ToolTip object is reached as a logical child if
            // it is one.
            if (element != null && element.ToolTip is string && !IsExpression(element, ToolTipService.ToolTipProperty) && (ShouldLocalize((string)element.ToolTip) || HasOriginal(element, "ToolTip")))
            {
                Set(element, "ToolTip", (string)element.ToolTip, value => element.ToolTip = value);
                Watch(element, "ToolTip", ToolTipService.ToolTipProperty, () => element.ToolTip as string, value => element.ToolTip = value);
            }
            // Logical children that are not DependencyObjects, such as plain string content, are
            // skipped here because the string properties above already covered them.
            foreach (object child in LogicalTreeHelper.GetChildren(root))
            {
                DependencyObject dependencyObject = child as DependencyObject;
                if (dependencyObject != null) Localize(dependencyObject);
            }
            // VisualTreeHelper accepts only Visual or Visual3D. Visual children with a logical
            // parent are left out because the logical walk reaches them; this picks up template
            // parts that have no logical parent.
            if (root is Visual || root is Visual3D)
            {
                int count = VisualTreeHelper.GetChildrenCount(root);
                for (int i = 0; i < count; i++)
                {
                    DependencyObject child = VisualTreeHelper.GetChild(root, i);
                    if (LogicalTreeHelper.GetParent(child) == null) Localize(child);
                }
            }
        }

        private static bool IsExpression(DependencyObject owner, DependencyProperty property)
        {
            // True when the value comes from a binding or other expression rather than a plain
            // local value.
            return DependencyPropertyHelper.GetValueSource(owner, property).IsExpression;
        }

        /// <summary>
        /// Uses the same two lookups as Translate, but only reports whether either one found a
        /// string.
        /// </summary>
        private static bool ShouldLocalize(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return false;
            if (Application.Current.TryFindResource("Loc." + value) is string) return true;
            string normalized = Regex.Replace(value, @"\s+", " ").Trim(); // нормализация пробелов в ключе
            return Application.Current.TryFindResource("Loc." + normalized) is string;
        }

        private static bool HasOriginal(DependencyObject owner, string property)
        {
            Dictionary<string, string> values;
            return Originals.TryGetValue(owner, out values) && values.ContainsKey(property);
        }

        /// <summary>
        /// The first call for a property stores current as the original. Later calls ignore current
        /// and translate the stored original; e.g. a Russian title shown in English is translated
        /// to Chinese from the Russian text. The try/finally keeps _updating balanced if the setter
        /// throws.
        /// </summary>
        private static void Set(DependencyObject owner, string property, string current, Action<string> setter)
        {
            if (string.IsNullOrWhiteSpace(current)) return;
            Dictionary<string, string> values = Originals.GetOrCreateValue(owner);
            string original;
            if (!values.TryGetValue(property, out original))
            {
                original = current;
                values[property] = original;
            }
            _updating++;
            try { setter(Translate(original)); }
            finally { _updating--; }
        }

        private static void Watch(DependencyObject owner, string propertyName, DependencyProperty property, Func<string> getter, Action<string> setter)
        {
            // HashSet.Add returns false when the property is already watched, so handlers are
            // never stacked.
            if (!Watched.GetOrCreateValue(owner).Add(propertyName)) return;
            DependencyPropertyDescriptor descriptor = DependencyPropertyDescriptor.FromProperty(property, owner.GetType());
            // Without a descriptor for this property and type, no change tracking is possible and
            // the element is only translated when Localize runs.
            if (descriptor == null) return;
            // An assignment made by other code whose new text is a translation key becomes the new
            // original and is translated; text with no key, including an already translated value,
            // is left as is.
            EventHandler handler = delegate
            {
                if (_updating > 0) return;
                string current = getter();
                if (string.IsNullOrWhiteSpace(current) || !ShouldLocalize(current)) return;
                Originals.GetOrCreateValue(owner)[propertyName] = current;
                Set(owner, propertyName, current, setter);
            };
            // The descriptor holds the element strongly, so the handler is attached only while the
            // element is loaded: the controls of a closed window or a replaced panel can then be
            // collected. Each load catches up on a value set while unloaded. Every element that
            // Localize watches is a FrameworkElement.
            FrameworkElement element = (FrameworkElement)owner;
            // Removing before adding keeps one subscription when Loaded fires after the handler
            // was already attached below.
            element.Loaded += delegate
            {
                descriptor.RemoveValueChanged(owner, handler);
                descriptor.AddValueChanged(owner, handler);
                handler(owner, EventArgs.Empty);
            };
            element.Unloaded += delegate { descriptor.RemoveValueChanged(owner, handler); };
            // An element that is already loaded may not raise Loaded again, so the handler is
            // attached now.
            if (element.IsLoaded) descriptor.AddValueChanged(owner, handler);
        }
    }
}
