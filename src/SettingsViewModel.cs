/*
 * Backs the connectivity picker: the choices come from ConnectivityEndpoints, and the chosen name
 * is read from preferences, with Google as the fallback when none is stored.
 */
using System.ComponentModel;

namespace BrivoZo
{
    public class SettingsViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        public List<string> ConnectivityOptions => ConnectivityEndpoints.Names;

        /// <summary>
        /// The host the Internet check asks, kept in the "ConnectivityOption" preference.
        /// </summary>
        public string ConnectivityOption
        {
            get => Preferences.Get("ConnectivityOption", "Google");
            set
            {
                // Null and unchanged values return early, so PropertyChanged is raised only when
                // the stored choice really changes.
                if (value == null || value == ConnectivityOption)
                    return;
                Preferences.Set("ConnectivityOption", value);
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ConnectivityOption)));
            }
        }
    }
}
