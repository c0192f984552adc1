// Stands in for the game's struct ZDOID: the id of a networked object (the game that made it, and a number).
public struct ZDOID
{
    public static readonly ZDOID None = new ZDOID(0L, 0U);

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }

    public uint ID { get; }

    public bool IsNone() => UserID == 0L && ID == 0U;

    public static bool operator ==(ZDOID a, ZDOID b) => a.UserID == b.UserID && a.ID == b.ID;

    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);

    public override bool Equals(object other) => other is ZDOID id && id == this;

    public override int GetHashCode() => UserID.GetHashCode() ^ ID.GetHashCode();

    public override string ToString() => UserID + ":" + ID;
}
