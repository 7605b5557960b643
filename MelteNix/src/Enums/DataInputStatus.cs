/*
 * Lists the states a data input connection can report, each paired with its on-screen text through
 * DisplayString, and None is also marked DisplayExclusion. The members fall into groups: not yet
 * open or closed, open with varying data quality, failures to open, errors after opening, then
 * opening in progress and a version mismatch. Only None has an explicit value, so NotOpenYet is 1
 * and the others count up from there.
 */
using ColoradoTime.CommonData.Attributes;

namespace MelteNix.Enums
{
    public enum DataInputStatus : int
    {
        [DisplayExclusion]
        [DisplayString("None")]
        None = 0,


        [DisplayString("Not Open Yet")]
        NotOpenYet,

        [DisplayString("Closed")]
        Closed,


        [DisplayString("Open - Data Good")]
        OpenAndParsingCorrectly,

        [DisplayString("Open - No Data")]
        OpenButNoDataReceived,

        [DisplayString("Open - No Data Recently")]
        OpenButDataNotSeenRecently,

        [DisplayString("Open - Data Incorrect")]
        OpenWithDataButNotParsingCorrectly,


        [DisplayString("Error - Invalid Port")]
        FailedToOpenInvalidPort,

        [DisplayString("Error - Could not open")]
        FailedToOpenUnauthorized,

        [DisplayString("Error - Other")]
        FailedToOpenOtherError,


        [DisplayString("Closed with Error")]
        ClosedWithError,

        [DisplayString("Error - Data stream corrupt")]
        ErrorOnPort,


        [DisplayString("Opening - Please Wait")]
        Opening,

        [DisplayString("Invalid DL+ Version, Please Update!")]
        InvalidVersion
    }
}
