/*
 * Byte-sized set of monster behaviour states. Each value is pinned explicitly from 0 to 26, so
 * adding or reordering members cannot renumber existing ones.
 */
namespace CWRepoMonsters;

public enum MState : byte
{
    Roam = 0,
    Notice = 1,
    Chase = 2,
    Windup = 3,
    Attack = 4,
    Recover = 5,
    Flee = 6,
    Investigate = 7,
    Tumble = 8,
    GetUp = 9,
    Stalk = 10,
    Carried = 11,
    Thrown = 12,
    Fetch = 13,
    Shatter = 14,
    Pickup = 15,
    Dazed = 16,
    Frozen = 17,
    Spool = 18,
    Perched = 19,
    Cling = 20,
    Latched = 21,
    Sit = 22,
    Sleep = 23,
    Posture = 24,
    Call = 25,
    Kill = 26,
}
