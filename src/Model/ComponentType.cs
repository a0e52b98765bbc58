/*
 * The kinds of component: APP, PRINTER, SCANNER and UTIL.
 */
namespace WebInstaller.Model
{
    public enum ComponentType
    {
        APP,
        PRINTER,
        SCANNER,
        UTIL
    }
}
