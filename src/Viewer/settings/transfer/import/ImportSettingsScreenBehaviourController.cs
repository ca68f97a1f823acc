/*
 * Holds only a private constant naming the import settings screen's enum value.
 */
using application.logic;
using common;

namespace settings.transfer.import
{
    public class ImportSettingsScreenBehaviourController
    {
        private const ScreensEnum thisScreenEnum = ScreensEnum.PROJECT_IMPORT_SETTINGS_SCREEN;
    }
}
