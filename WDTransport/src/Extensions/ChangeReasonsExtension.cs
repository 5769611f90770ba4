/*
 * Gives each ChangeReasons flag a boolean extension that reports whether a combined reason value
 * includes that flag. Every method masks the value with one flag and compares the result to zero,
 * so the methods are independent of each other. A value can answer true to any number of them, and
 * a value of 0 answers false to all. None of them change the value or keep state.
 */
using WDTransport.Functions;

namespace WDTransport.Extensions
{
    public static class ChangeReasonsExtension
    {

        /// <summary>
        /// Example: a value built as BasicInfoChange | Close answers true here and also in Close,
        /// because ANDing it with either flag leaves that flag's bits set.
        /// </summary>
        public static bool BasicInfoChange(this ChangeReasons reason)
        {
            // Testing against zero, rather than testing for equality with the flag, has two
            // effects: a member spanning several bits returns true when any one of them is
            // present, and a member whose own value is 0 always returns false.
            return 0 != (reason & ChangeReasons.BasicInfoChange);
        }

        public static bool Close(this ChangeReasons reason)
        {
            return 0 != (reason & ChangeReasons.Close);
        }

        public static bool CompressionChange(this ChangeReasons reason)
        {
            return 0 != (reason & ChangeReasons.CompressionChange);
        }

        public static bool DataExtend(this ChangeReasons reason)
        {
            return 0 != (reason & ChangeReasons.DataExtend);
        }

        public static bool DataOverwrite(this ChangeReasons reason)
        {
            return 0 != (reason & ChangeReasons.DataOverwrite);
        }

        public static bool DataTruncation(this ChangeReasons reason)
        {
            return 0 != (reason & ChangeReasons.DataTruncation);
        }

        public static bool ExtendedAttributesChange(this ChangeReasons reason)
        {
            return 0 != (reason & ChangeReasons.ExtendedAttributesChange);
        }

        public static bool EncryptionChange(this ChangeReasons reason)
        {
            return 0 != (reason & ChangeReasons.EncryptionChange);
        }

        public static bool FileCreate(this ChangeReasons reason)
        {
            return 0 != (reason & ChangeReasons.FileCreate);
        }

        public static bool FileDelete(this ChangeReasons reason)
        {
            return 0 != (reason & ChangeReasons.FileDelete);
        }

        public static bool HardLinkChange(this ChangeReasons reason)
        {
            return 0 != (reason & ChangeReasons.HardLinkChange);
        }

        public static bool IndexableChange(this ChangeReasons reason)
        {
            return 0 != (reason & ChangeReasons.IndexableChange);
        }

        public static bool NamedDataExtend(this ChangeReasons reason)
        {
            return 0 != (reason & ChangeReasons.NamedDataExtend);
        }

        public static bool NamedDataOverwrite(this ChangeReasons reason)
        {
            return 0 != (reason & ChangeReasons.NamedDataOverwrite);
        }

        public static bool NamedDataTruncation(this ChangeReasons reason)
        {
            return 0 != (reason & ChangeReasons.NamedDataTruncation);
        }

        public static bool ObjectIdChange(this ChangeReasons reason)
        {
            return 0 != (reason & ChangeReasons.ObjectIdChange);
        }

        /// <summary>
        /// RenameNewName and RenameOldName are separate tests, so a value carrying both flags
        /// reports true for each; a caller that needs one side of a rename must check it
        /// individually.
        /// </summary>
        public static bool RenameNewName(this ChangeReasons reason)
        {
            return 0 != (reason & ChangeReasons.RenameNewName);
        }

        public static bool RenameOldName(this ChangeReasons reason)
        {
            return 0 != (reason & ChangeReasons.RenameOldName);
        }

        public static bool ReparsePointChange(this ChangeReasons reason)
        {
            return 0 != (reason & ChangeReasons.ReparsePointChange);
        }

        public static bool SecurityChange(this ChangeReasons reason)
        {
            return 0 != (reason & ChangeReasons.SecurityChange);
        }

        public static bool StreamChange(this ChangeReasons reason)
        {
            return 0 != (reason & ChangeReasons.StreamChange);
        }
    }
}
