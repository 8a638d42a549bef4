/*
 * Exposes static SettingsDAL.Get through ISettingsDAL, returning the named setting's value
 * unchanged.
 */
using ValteMex.Orion.Core.Common;

namespace ValteMex.NPM.BusinessLayer.DAL
{
    public class SettingsDALStub : ISettingsDAL
    {
        public string Get(string settingName)
        {
            return SettingsDAL.Get(settingName);
        }
    }
}
