/// <summary>
/// Byte-sized stream kind codes; no member takes values 4 through 9.
/// </summary>
internal enum SPCobaltFileStreamType : byte
{
	NeedForFullFile = 0,
	LeafData = 1,
	ObjectData = 2,
	PreBeta1Max = 3,
	/// <summary>
	/// Same value as PreBeta1Max, so the two compare equal.
	/// </summary>
	Unknown = 3,
	LeafOrOdbData = 10,
	NeedForFullFile2 = 11,
	HashedData = 12,
	HashedLeafOrOdbData = 13
}
