/*
 * Reads a CPU temperature from a named shared-memory block of fixed-size sensor entries.
 * TryReadCpuTemp checks the block's header, then walks the entries and keeps plausible temperature
 * readings. It picks one value by label priority. Any failure moves on to the next mapping name,
 * and the method returns null at the end.
 */
namespace BrivoRo.Core;

internal static class HwinfoReader
{
    private const string MapName = "Global\\HWiNFO_SENS_SM2";
    private const string MapNameLocal = "HWiNFO_SENS_SM2";
    private const uint Signature = 0x53695748;

    private const int TempReading = 1;

    /// <summary>
    /// Tries the global mapping name, then the local one. A mapping is skipped if it is too small
    /// or its first word isn't Signature. It is also skipped if its header gives an entry size
    /// under 280, or an entry count of zero or over 10,000.
    /// </summary>
    public static int? TryReadCpuTemp()
    {
        foreach (var name in new[] { MapName, MapNameLocal })
        {
            try
            {
                using var mmf = System.IO.MemoryMappedFiles.MemoryMappedFile.OpenExisting(name, System.IO.MemoryMappedFiles.MemoryMappedFileRights.Read);
                using var acc = mmf.CreateViewAccessor(0, 0, System.IO.MemoryMappedFiles.MemoryMappedFileAccess.Read);
                if (acc.Capacity < 44)
                {
                    continue;
                }
                if (acc.ReadUInt32(0) != Signature)
                {
                    continue;
                }
                var sensorOffset = acc.ReadUInt32(32);
                var sensorSize = acc.ReadUInt32(36);
                var sensorCount = acc.ReadUInt32(40);
                if (sensorSize < 280 || sensorCount == 0 || sensorCount > 10_000)
                {
                    continue;
                }

                int? primary = null, ccd = null, coreAny = null;
                for (uint i = 0; i < sensorCount; i++)
                {
                    // Entries lie back to back from sensorOffset; the loop stops at the first
                    // entry whose reading would run past the view.
                    var at = sensorOffset + (i * sensorSize);
                    if (at + 292 > acc.Capacity)
                    {
                        break;
                    }
                    if (acc.ReadInt32(at) != TempReading)
                    {
                        continue;
                    }
                    // The label is a zero-terminated field at byte 12 of the entry, and the
                    // reading is a double at byte 284.
                    var labelOriginal = ReadSz(acc, at + 4 + 4 + 4, 128);
                    var value = acc.ReadDouble(at + 4 + 4 + 4 + 128 + 128 + 16);
                    if (!HardwareProbe.PlausibleCpuTemp(value))
                    {
                        continue;
                    }
                    var celsius = (int)Math.Round(value);
                    var lower = labelOriginal.ToLowerInvariant();
                    // Package labels beat Tctl, Tdie or CCD labels, which beat other non-core CPU
                    // labels; each group keeps its highest value. So CPU Package 62 with Tctl 70
                    // returns 62.
                    if (lower.Contains("cpu package") || lower == "package")
                    {
                        primary = Max(primary, celsius);
                    }
                    else if (lower.Contains("tctl") || lower.Contains("tdie") || lower.Contains("cpu ccd"))
                    {
                        ccd = Max(ccd, celsius);
                    }
                    else if (lower.Contains("cpu") && !lower.Contains("core"))
                    {
                        coreAny = Max(coreAny, celsius);
                    }
                }

                return primary ?? ccd ?? coreAny;
            }
            catch (System.IO.FileNotFoundException)
            {
                // HWiNFO not running; try the next mapping name.
            }
            catch
            {
                // Mapping open failed for another reason; try the next mapping name.
            }
        }
        return null;
    }

    /// <summary>
    /// A group with no value yet takes b as is.
    /// </summary>
    private static int Max(int? a, int b) => Math.Max(a ?? b, b);

    /// <summary>
    /// Reads a fixed-width field, cuts it at the first zero byte or keeps all of it, then decodes
    /// it as UTF-8 and trims it.
    /// </summary>
    private static string ReadSz(System.IO.MemoryMappedFiles.MemoryMappedViewAccessor acc, long offset, int bytes)
    {
        var buf = new byte[bytes];
        acc.ReadArray(offset, buf, 0, bytes);
        var end = Array.IndexOf(buf, (byte)0);
        if (end < 0)
        {
            end = buf.Length;
        }
        return System.Text.Encoding.UTF8.GetString(buf, 0, end).Trim();
    }
}
