using System;
namespace JBusType {
    /// <summary>
    /// Members take implicit values 0 to 7 in declaration order, so reordering or inserting changes
    /// any stored numeric value.
    /// </summary>
    public enum json_t
    {
        Array,         ///< array (ordered collection of values)
        Object,        ///< object (unordered set of name/value pairs)
        Null,          ///< null value
        String,        ///< string value
        Boolean,       ///< boolean value
        Number,        ///< number value
        NumberFloat,   ///< number value (floating-point)
        Binary,        ///< binary array (ordered collection of bytes)
    }
}
