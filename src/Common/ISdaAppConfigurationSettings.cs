namespace IXVEVO.Sda.Common
{
    public interface ISdaAppConfigurationSettings
    {
        string GetSetting(string name);

        void SetSetting(string name, string value);

        void Save();

        void Load();

        void Load(string[] names);
    }
}
