/*
 * Declares a model class with no members.
 */
namespace WebInstaller.Model
{
    public class JSONRootModel
    {
    }
}
