namespace IXVEVO.Sda.Common
{
    public interface ISnmpConverter
    {
        string PmlTypeOf(object value);

        object GetPmlValue(string type, string value);
    }
}
