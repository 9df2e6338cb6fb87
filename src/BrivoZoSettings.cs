/*
 * Keeps one shared settings object with a recent-ID list, a trusted-ID list and an options
 * dictionary, stored as indented JSON in a file under the app data directory. ReadAsync copies the
 * file's contents into the existing instance's properties, and it falls back to empty collections
 * when the file is missing, blank, deserializes to null or any step throws. The add methods change
 * the in-memory lists and then call SaveAsync, which writes the whole instance. Until ReadAsync
 * runs, the lists start empty, so a save made before it would write only what is in memory.
 */
using Microsoft.Maui.Storage;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace BrivoZo
{
    public sealed class BrivoZoSettings
    {
        /// <summary>
        /// Lazy builds the instance on first access, and its default mode lets only one thread run
        /// the factory.
        /// </summary>
        public static BrivoZoSettings Instance => _instance.Value;


        // static path
        // V1 = Version 1.  " برای نسخه های بد یا جدید که جر نخورند "
        private static readonly string SettingsPath =
            Path.Combine(FileSystem.AppDataDirectory, "HD_Settings_V1.txt");

        private static readonly Lazy<BrivoZoSettings> _instance =
            new(() => new BrivoZoSettings());

        public List<LorbeniaIdEntry> RecentIDs { get; set; } = new();
        public List<LorbeniaIdEntry> TrustedIDs { get; set; } = new();

        // Options at runtime: Dictionary<string, object>
        public Dictionary<string, object> Options { get; set; } = new();


        public static async Task SaveAsync()
        {
            // System.Text.Json writes only public instance properties, so RecentIDs, TrustedIDs
            // and Options all go into the file and the static Instance does not.
            var json = JsonSerializer.Serialize(Instance, new JsonSerializerOptions
            {
                WriteIndented = true
            });

            await File.WriteAllTextAsync(SettingsPath, json);
        }


        public static async Task ReadAsync()
        {
            try
            {
                if (!File.Exists(SettingsPath))
                {
                    Instance.RecentIDs = new List<LorbeniaIdEntry>();
                    Instance.TrustedIDs = new List<LorbeniaIdEntry>();
                    Instance.Options = new Dictionary<string, object>();
                    return;
                }

                var json = await File.ReadAllTextAsync(SettingsPath);

                if (string.IsNullOrWhiteSpace(json))
                {
                    Instance.RecentIDs = new List<LorbeniaIdEntry>();
                    Instance.TrustedIDs = new List<LorbeniaIdEntry>();
                    Instance.Options = new Dictionary<string, object>();
                    return;
                }

                // Deserialize builds a separate object, and its collections are copied into
                // Instance because the Lazy value cannot be replaced; option values come back as
                // JsonElement.
                var data = JsonSerializer.Deserialize<BrivoZoSettings>(json);

                if (data != null)
                {
                    Instance.RecentIDs = data.RecentIDs ?? new List<LorbeniaIdEntry>();
                    Instance.TrustedIDs = data.TrustedIDs ?? new List<LorbeniaIdEntry>();
                    Instance.Options = data.Options ?? new Dictionary<string, object>();
                }
                else
                {
                    // خالی امنیتی
                    Instance.RecentIDs = new List<LorbeniaIdEntry>();
                    Instance.TrustedIDs = new List<LorbeniaIdEntry>();
                    Instance.Options = new Dictionary<string, object>();
                }
            }
            catch (System.Exception)
            {
                // در صورت خطا هم مقدار امن
                Instance.RecentIDs = new List<LorbeniaIdEntry>();
                Instance.TrustedIDs = new List<LorbeniaIdEntry>();
                Instance.Options = new Dictionary<string, object>();
            }
        }

        public static string GetNameById(string id)
        {
            // Only RecentIDs is searched, with exact string equality; a missing entry or a blank
            // name both give an empty string.
            var saved = Instance.RecentIDs.FirstOrDefault(e => e.Id == id);
            return (saved != null && !string.IsNullOrWhiteSpace(saved.Name))
                ? saved.Name
                : "";
        }

        /// <summary>
        /// دسترسی سریع به Options با تایپ جنریک.
        /// نمونه استفاده:
        ///   bool allowLan = BrivoZoSettings.GetOption<bool>("lan_discovery_option");
        /// </summary>
        public static T GetOption<T>(string optionName)
        {
            if (Instance.Options.TryGetValue(optionName, out var obj))
            {
                try
                {
                    // Values loaded from the file are JsonElement and are deserialized to T, while
                    // values set at runtime go through Convert.ChangeType; a missing key or any
                    // failed conversion gives default(T), so a missing bool option reads the same
                    // as false.
                    if (obj is JsonElement el)
                        return el.Deserialize<T>();

                    return (T)Convert.ChangeType(obj, typeof(T));
                }
                catch
                {
                    return default!;
                }
            }

            return default!;
        }




        // افزودن/حذف رکورد با ثبت
        public static async Task AddRecentIdAsync(string id, string name = null)
        {
            // The name is looked up before the old entries are removed below, so re-adding an ID
            // with no name keeps the name of its previous recent entry.
            if (string.IsNullOrEmpty(name))
                name = GetNameById(id);

            if (Instance.RecentIDs.Exists(e => e.Id == id))
            {
                // حذف همه تکراری ها                   
                for (int i = Instance.RecentIDs.Count - 1; i >= 0; i--)
                {
                    if (Instance.RecentIDs[i].Id == id)
                        Instance.RecentIDs.RemoveAt(i);
                }
            }
         LorbeniaIdEntry  newRecord = new LorbeniaIdEntry() { Id = id, Name = name };
            // Inserting at index 0 keeps the list newest first, and with the removal above each ID
            // appears once.
            Instance.RecentIDs.Insert(0, newRecord); // add to beginning

            await SaveAsync();
        }





        public static async Task AddTrustedIdAsync(string id, string name = null)
        {
            // An ID already present is left as is, its name is not updated, and nothing is saved.
            if (!Instance.TrustedIDs.Exists(e => e.Id == id))
            {
                Instance.TrustedIDs.Add(new LorbeniaIdEntry { Id = id, Name = name });
                await SaveAsync();
            }
        }

        // getter ها
        public static List<LorbeniaIdEntry> GetRecentDisplayList() => Instance.RecentIDs;
        /// <summary>
        /// Both getters return the live lists, so a caller's changes alter the settings and are
        /// written by the next save.
        /// </summary>
        public static List<LorbeniaIdEntry> GetTrustedDisplayList() => Instance.TrustedIDs;
    }
}
