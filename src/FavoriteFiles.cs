/*
 * Keeps a most-recent-first list of up to 25 favourite file paths as string values File0, File1
 * and so on under a per-user registry key. Every public method reloads the list from the registry,
 * changes it in memory and, where needed, rewrites the whole key, so no list is held between
 * calls. Path comparisons ignore case.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace MtabEditor
{
    public static class FavoriteFiles
    {
        private const string RegPath = @"Software\mTabEditor\FavoriteFiles";
        private const int MaxCount = 25;

        public static List<string> Load()
        {
            var list = new List<string>();
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RegPath))
                {
                    if (key == null)
                        return list;
                    // Only indices 0 to 24 are read, and missing or empty entries are skipped, so
                    // gaps close up and later entries move forward.
                    for (int i = 0; i < MaxCount; i++)
                    {
                        string value = key.GetValue("File" + i) as string;
                        if (!string.IsNullOrEmpty(value))
                            list.Add(value);
                    }
                }
            }
            catch
            {
            }
            return list;
        }

        public static void Add(string path)
        {
            if (string.IsNullOrEmpty(path))
                return;
            var list = Load();
            // An existing path moves to the front instead of being duplicated. Adding "B" to [A,
            // b, C] removes "b" and gives [B, A, C].
            list.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
            list.Insert(0, path);
            if (list.Count > MaxCount)
                list.RemoveRange(MaxCount, list.Count - MaxCount);
            Save(list);
        }

        public static void Remove(string path)
        {
            if (string.IsNullOrEmpty(path))
                return;
            var list = Load();
            if (list.RemoveAll(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase)) > 0)
                Save(list);
        }

        public static bool Contains(string path)
        {
            if (string.IsNullOrEmpty(path))
                return false;
            return Load().Exists(p => string.Equals(p, path, StringComparison.OrdinalIgnoreCase));
        }

        public static void SaveOrder(List<string> orderedList)
        {
            Save(orderedList ?? new List<string>());
        }

        private static void Save(List<string> list)
        {
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(RegPath))
                {
                    if (key == null)
                        return;
                    // Every old value is deleted before rewriting, so a shorter list leaves no
                    // stale FileN entries behind. Lists passed through SaveOrder are written here
                    // without trimming, and Load reads only the first 25.
                    foreach (string value in key.GetValueNames())
                        key.DeleteValue(value, false);
                    for (int i = 0; i < list.Count; i++)
                        key.SetValue("File" + i, list[i]);
                }
            }
            catch
            {
            }
        }
    }
}
