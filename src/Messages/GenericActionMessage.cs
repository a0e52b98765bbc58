/*
 * Lists the notifications that carry no data. A sender broadcasts one value, and each registered
 * receiver checks which value it got.
 */
namespace WebInstaller.Messages
{
    /// <summary>
    /// Argument-less notifications broadcast through the default messenger.
    /// </summary>
    public enum GenericActionMessage
    {
        TOGGLEDEVICESELECTION,
        TOGGLECOMPONENTSELECTION,
        TOGGLECOMPONENTCHECKABLE,
        TOGGLEUTILITYSELECTION,
        /// <summary>
        /// ON and OFF are separate values because the message itself has to carry the checkbox
        /// state.
        /// </summary>
        TOGGLEUSEHOSTNAMEASPORTNAMEON,
        TOGGLEUSEHOSTNAMEASPORTNAMEOFF,
        TOGGLEINSTALLATIONSTATUS,
        TOGGLEPACKAGINGSTATUS,
        TOGGLEUNINSTALLATIONSTATUS,
        STARTRETRIEVECOMPONENTS,
        STARTRETRIEVEUTILITIES,
        RETRIEVEPORTS,
        RETRIEVECUSTOMDEVICES
    }
}
