/*
 * Sort orders for compound lists; CompoundName, value zero, is the default.
 */
namespace Review {
    public enum CompoundOrder {
        CompoundName = 0,       // default
        RetentionTime = 1,
        MZ = 2,
        ISTDCompoundID = 3,
        CompoundGroup = 4,
        ID = 5,
        UserDefined = 6

    }
}
