namespace IXVEVO.Sda.Common
{
    /// <summary>
    /// The list of the possible PML types.
    /// </summary>
    public enum PmlType
    {
        /// <summary>
        /// A type indicating a NULL value.
        /// </summary>
        Null,

        /// <summary>
        /// A type indicating that the value is an Object ID.
        /// </summary>
        ObjectIdentifier,

        /// <summary>
        /// A type indicating that the value represents an enumeration.
        /// </summary>
        Enumeration,

        /// <summary>
        /// A type indicating that the value represents an collection of values.
        /// </summary>
        Collection,

        /// <summary>
        /// A type indicating that the value is an unsigned integer.
        /// </summary>
        UnsignedInteger,

        /// <summary>
        /// A type indicating that the value is a signed integer.
        /// </summary>
        SignedInteger,

        /// <summary>
        /// A type indicating that the value is a real number.
        /// </summary>
        Real,

        /// <summary>
        /// A type indicating that the value is a string.
        /// </summary>
        String,

        /// <summary>
        /// A type indicating that the value is hexadecimal data.
        /// </summary>
        Binary,

        /// <summary>
        /// A type indicating that the value is an error code.
        /// </summary>
        ErrorCode
    }
}
