using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace FenreRix
{
    /// <summary>
    /// Small helpers and extension methods used across the configuration code. Not the
    /// clipboard helper FenreRix.UI.Controls.Base.Utils.
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// Raises the event, if it has handlers, with empty event data.
        /// </summary>
        public static void InvokeEx(EventHandler handler, object sender)
        {
            if (handler != null)
            {
                handler(sender, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Raises the event, if it has handlers.
        /// </summary>
        public static void InvokeEx<T>(EventHandler<T> handler, object sender, T e) where T : EventArgs
        {
            if (handler != null)
            {
                handler(sender, e);
            }
        }

        /// <summary>
        /// The name with the characters a file name cannot hold, and '-', made '_'.
        /// </summary>
        public static string CorrectFilename(string name)
        {
            return new string(name.Select(c => c == '-' || Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray());
        }

        /// <summary>
        /// The items of the untyped collection that are of type T.
        /// </summary>
        public static IEnumerable<T> EnsureOfType<T>(IEnumerable items)
        {
            return items == null ? Enumerable.Empty<T>() : items.OfType<T>();
        }

        /// <summary>
        /// The version the text names ("1.2", "1.2.3.4"), or null when it names none.
        /// </summary>
        public static Version StringToVersion(string text)
        {
            Version version;
            return Version.TryParse(text, out version) ? version : null;
        }

        /// <summary>
        /// Calls the action for each file under the folder and its subfolders that matches the
        /// pattern.
        /// </summary>
        public static void WalkFiles(this DirectoryInfo folder, string pattern, Action<FileSystemInfo> action)
        {
            foreach (FileInfo file in folder.EnumerateFiles(pattern, SearchOption.AllDirectories))
            {
                action(file);
            }
        }

        /// <summary>
        /// The folder that holds the file or folder.
        /// </summary>
        public static DirectoryInfo GetParent(this FileSystemInfo item)
        {
            FileInfo file = item as FileInfo;
            return file != null ? file.Directory : ((DirectoryInfo)item).Parent;
        }

        /// <summary>
        /// Returns false and leaves id as it was when the text is not a Guid.
        /// </summary>
        public static bool TryParseGuid(string text, ref Guid id)
        {
            Guid parsed;
            if (text == null || !Guid.TryParse(text, out parsed))
            {
                return false;
            }
            id = parsed;
            return true;
        }

        /// <summary>
        /// A null sequence reads as an empty one.
        /// </summary>
        public static IEnumerable<T> Ensure<T>(this IEnumerable<T> items)
        {
            return items ?? Enumerable.Empty<T>();
        }

        public static List<T> ToEnsureList<T>(this IEnumerable<T> items)
        {
            return items.Ensure().ToList();
        }

        public static T[] ToEnsureArray<T>(this IEnumerable<T> items)
        {
            return items.Ensure().ToArray();
        }

        public static bool IsNullOrEmpty<T>(this IEnumerable<T> items)
        {
            return items == null || !items.Any();
        }

        /// <summary>
        /// "True" or "False" in any case; anything else, and null, is false.
        /// </summary>
        public static bool ToBoolean(this string text)
        {
            bool result;
            return bool.TryParse(text, out result) && result;
        }

        /// <summary>
        /// Converts the text to T (an enum name or value, or any convertible type, nullable or
        /// not). Text that does not convert gives default(T), which is null for a nullable T.
        /// </summary>
        public static T To<T>(this string text)
        {
            Type type = Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
            if (text == null)
            {
                return default(T);
            }
            try
            {
                return (T)(type.IsEnum
                    ? Enum.Parse(type, text)
                    : Convert.ChangeType(text, type, CultureInfo.InvariantCulture));
            }
            catch (Exception ex) when (ex is ArgumentException || ex is FormatException || ex is InvalidCastException || ex is OverflowException)
            {
                return default(T);
            }
        }

        /// <summary>
        /// True when both hold the same ids in any order; null reads as none.
        /// </summary>
        public static bool CompareTo(Guid[] first, Guid[] second)
        {
            return first.Ensure().OrderBy(x => x).SequenceEqual(second.Ensure().OrderBy(x => x));
        }

        /// <summary>
        /// The text as a PowerShell single-quoted literal: it's becomes 'it''s'.
        /// </summary>
        public static string GetQuotedValue(string text)
        {
            return "'" + (text ?? string.Empty).Replace("'", "''") + "'";
        }

        /// <summary>
        /// True when both hold equal items in the same order; null reads as none.
        /// </summary>
        public static bool IsEqualsEnumerables<T>(this IEnumerable<T> first, IEnumerable<T> second, Func<T, T, bool> equals)
        {
            List<T> a = first.ToEnsureList();
            List<T> b = second.ToEnsureList();
            return a.Count == b.Count && a.Zip(b, equals).All(x => x);
        }

        /// <summary>
        /// The children of the container that are of type T; none for a null container.
        /// </summary>
        public static IEnumerable<T> EnsureGetSubItems<T>(this IContainer container)
        {
            return container == null ? Enumerable.Empty<T>() : container.Items.OfType<T>();
        }
    }
}
