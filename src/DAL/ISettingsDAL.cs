/*
 * Declares reading a setting's string value by its name.
 */
namespace ValteMex.NPM.BusinessLayer.DAL
{
    public interface ISettingsDAL
    {
        string Get(string settingName);
    }
}
