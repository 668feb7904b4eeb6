namespace ZALRELIN.Serialization
{
    /// <summary>
    /// The kind of a property list's root.
    /// </summary>
    public enum NSDataType
    {
        None,
        Dictionary,
        Array,
        String,
        Integer,
        Real,
        Boolean,
        Data,
        Date,
        UID,
    }
}
