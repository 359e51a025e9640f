namespace JalviFen.App.Services
{
    // The kill switch setting; on until the person turns it off, since Settings recommends it.
    public static class KillSwitchPreference
    {
        private const string Key = "killSwitch";

        public static bool Enabled
        {
            get => AppPreferences.GetBool(Key, true);
            set => AppPreferences.SetBool(Key, value);
        }
    }
}
