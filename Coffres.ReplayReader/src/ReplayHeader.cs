/*
 * Reads a replay header's live flag without parsing the rest of the file. Returns null whenever
 * the header does not read as expected.
 */
namespace Coffres.ReplayReader;

public static class ReplayHeader
{
    private const uint FileMagic = 0x1CA2E27F;
    private const uint HistoryCustomVersions = 7;

    /// <summary>Reads the header's live flag; null if unreadable.</summary>
    public static bool? IsLive(string path)
    {
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete, 4096);
            using var br = new BinaryReader(fs);
            if (br.ReadUInt32() != FileMagic) return null;
            // Newer versions carry a custom version table, and each entry is skipped as 20 bytes.
            if (br.ReadUInt32() >= HistoryCustomVersions)
            {
                var count = br.ReadInt32();
                if (count is < 0 or > 1000) return null;
                fs.Seek(count * 20L, SeekOrigin.Current);
            }
            br.ReadUInt32(); br.ReadUInt32(); br.ReadUInt32(); // LengthInMS, NetworkVersion, Changelist
            var branchLen = br.ReadInt32();
            // Reject implausible FString lengths.
            if (branchLen is < -10000 or > 10000) return null;
            // A negative FString length counts UTF-16 characters, so -5 skips 10 bytes; a positive
            // length is a byte count.
            fs.Seek(branchLen < 0 ? -branchLen * 2L : branchLen, SeekOrigin.Current); // FString incl. null
            return br.ReadUInt32() != 0;
        }
        catch
        {
            // Any read or seek failure, such as a truncated file, yields null.
            return null;
        }
    }
}
