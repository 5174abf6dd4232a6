using System.Buffers.Binary;
using System.Text;

namespace CydaTro.Core.Lighting;

/// <summary>Eén effectmodus (mode) van een OpenRGB-apparaat.</summary>
public sealed record OpenRgbMode(string Name, uint Flags, uint ColorMode)
{
    /// <summary>Dit effect kan een kleur per LED instellen (de Color-array is geldig).</summary>
    public const uint FlagHasPerLedColor = 1u << 5;
    /// <summary>
    /// DirectMode accepts only this ColorMode value or ColorsModeSpecific.
    /// </summary>
    public const uint ColorsPerLed = 1u;
    public const uint ColorsModeSpecific = 2u;
}

/// <summary>Identiteit van een OpenRGB-apparaat; <see cref="Key"/> voegt de velden samen met '|'.</summary>
public sealed record OpenRgbControllerIdentity(string Vendor, string Name, string Serial, string Location)
{
    /// <summary>
    /// A change in vendor, name, serial or location gives a different key, so a stored key no
    /// longer matches.
    /// </summary>
    public string Key => $"{Vendor}|{Name}|{Serial}|{Location}";
}

/// <summary>
/// Stand van één OpenRGB-apparaat, inclusief de door het apparaat zelf aangeleverde lijst met effecten.
/// </summary>
public sealed record OpenRgbControllerInfo(
    uint ControllerId,
    int Type,
    OpenRgbControllerIdentity Identity,
    string Description,
    string Version,
    IReadOnlyList<OpenRgbMode> Modes,
    int ActiveMode,
    int LedCount,
    int ZoneLedTotal)
{
    /// <summary>De eerste modus "Direct", "Custom" of "Static" met per LED in te stellen kleuren, anders null.</summary>
    public OpenRgbMode? DirectMode => ((string[])["Direct", "Custom", "Static"])
        .Select(n => Modes.FirstOrDefault(x => x.Name == n && x.ColorMode is OpenRgbMode.ColorsPerLed or OpenRgbMode.ColorsModeSpecific))
        .FirstOrDefault(m => m is not null) is { } d && (d.Flags & OpenRgbMode.FlagHasPerLedColor) != 0 ? d : null;
}

/// <summary>
/// Deterministische decoder voor het OpenRGB-apparaatrecord. Aantallen modes en zones worden
/// begrensd voordat geheugen wordt gereserveerd; op elke afgekapte of inconsistente byte stopt het (fail-closed).
/// </summary>
public static class OpenRgbControllerDataParser
{
    /// <summary>
    /// These caps are checked before the counts are used to size anything.
    /// </summary>
    public const int MaxModes = 512, MaxZones = 512, MaxLeds = 65535;

    public static OpenRgbControllerInfo Parse(uint controllerId, ReadOnlySpan<byte> body, uint protocol)
    {
        // The field order read below assumes protocol 6, so lower versions are refused.
        if (protocol is < 6) throw new InvalidDataException("alleen SDK-protocol 6 wordt gelezen");
        var r = new Reader(body);
        // The first u32 is the length of the whole record, itself included, and must equal the
        // span length.
        if (r.U32() != body.Length) throw new InvalidDataException("lengteveld klopt niet");
        int type = r.I32();
        var name=r.Str(); var vendor=r.Str(); var description=r.Str(); var version=r.Str(); var serial=r.Str(); var location=r.Str();
        // Checked before the list is created, so its capacity is at most 512.
        ushort modeCount=r.U16(); if(modeCount>MaxModes) throw new InvalidDataException("te veel modes");
        // actieve modus-index
        int activeMode=r.I32();
        var modes=new List<OpenRgbMode>(modeCount); for(int i=0;i<modeCount;i++) modes.Add(ReadMode(ref r));
        ushort zoneCount=r.U16(); if(zoneCount>MaxZones) throw new InvalidDataException("te veel zones");
        // Summed as a long because up to 512 u32 counts can exceed int; the total is clamped to
        // int.MaxValue later.
        long zoneLedTotal=0; for(int i=0;i<zoneCount;i++) zoneLedTotal+=ReadZone(ref r);
        // LED names are read only to move past them.
        ushort ledCount=r.U16(); for(int i=0;i<ledCount;i++) r.Str();
        // Each colour takes 4 bytes; at most 65535 × 4 = 262140 bytes.
        ushort ledColorCount=r.U16(); r.Skip(ledColorCount*4);
        ushort consumerApplications=r.U16(); for(int i=0;i<consumerApplications;i++) r.Str();
        // The trailing fields are read only to consume them, so that the Remaining check covers
        // the whole record.
        _ = r.U32();
        _ = r.Str();
        _ = r.LongStr();
        if (r.Remaining != 0) throw new InvalidDataException("onverwachte extra bytes");
        return new OpenRgbControllerInfo(controllerId, type, new OpenRgbControllerIdentity(vendor, name, serial, location), description,
            version, modes, activeMode, ledCount, (int)Math.Min(zoneLedTotal, int.MaxValue));
    }

    static OpenRgbMode ReadMode(ref Reader r)
    {
        var name=r.Str(); var flags=r.U32();
        // Nine u32 mode fields that are not kept.
        _ = r.U32(); _ = r.U32(); _ = r.U32(); _ = r.U32(); _ = r.U32(); _ = r.U32(); _ = r.U32(); _ = r.U32(); _ = r.U32();
        uint colorMode=r.U32(); ushort colors=r.U16(); r.Skip(colors*4);
        return new OpenRgbMode(name, flags, colorMode);
    }
    static void SkipMatrix(ref Reader r)
    {
        // A length of zero means no height or width follow.
        ushort length=r.U16(); if(length==0) return;
        uint height=r.U32(), width=r.U32();
        long cells=(long)height*width;
        // The u16 length holds 8 + cells × 4 modulo 65536. A 2×3 matrix gives 32, and a 128×128
        // matrix gives 65544 mod 65536 = 8.
        if((8+cells*4)%65536!=length) throw new InvalidDataException("matrixgrootte klopt niet");
        r.Skip((int)(cells*4));
    }
    static uint ReadZone(ref Reader r)
    {
        /* name */ r.Str(); /* type */ _=r.I32();
        // Only count is returned and added to ZoneLedTotal.
        uint min=r.U32(), max=r.U32(), count=r.U32();
        SkipMatrix(ref r);
        ushort segmentCount=r.U16();
        for(int i=0;i<segmentCount;i++) { /*naam*/r.Str(); /*type*/ _ =r.I32(); _ =r.U32(); /*aantal*/ r.U32(); SkipMatrix(ref r); _ =r.U32(); /*flags*/ }
        uint flags=r.U32(); int resizeable=r.I32();
        ushort variantModes=r.U16();
        // Variant modes share the mode layout and are parsed only to advance.
        for(int i=0;i<variantModes;i++) _=ReadMode(ref r);
        r.Str();
        return count;
    }

    ref struct Reader
    {
        readonly ReadOnlySpan<byte> _d;
        public int Pos;
        public Reader(ReadOnlySpan<byte> data)
        { Pos=0; _d=data; }
        ReadOnlySpan<byte> Take(int n)
        { if(n<0||Pos+n>_d.Length) throw new InvalidDataException("controllerdata afgekapt"); var s=_d.Slice(Pos,n); Pos+=n; return s; }
        public uint U32() => BinaryPrimitives.ReadUInt32LittleEndian(Take(4));
        public int I32() => BinaryPrimitives.ReadInt32LittleEndian(Take(4));
        public ushort U16() => BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
        public void Skip(int n) => Take(n);
        public string Str()
        {
            // u16-lengte; de tekst loopt tot de eerste 0x00 of tot het einde van het veld.
            ushort n=U16(); var s=Take(n); int z=s.IndexOf((byte)0); return Encoding.UTF8.GetString(z<0?s:s[..z]);
        }
        public string LongStr()
        {
            // The u32 length is capped at 1 MiB (1048576) before it is cast to int.
            uint n=U32(); if(n>1<<20) throw new InvalidDataException("tekstveld te groot");
            var s=Take((int)n); int z=s.IndexOf((byte)0); return Encoding.UTF8.GetString(s[..(z<0?s.Length:z)]);
        }
        public int Remaining => _d.Length-Pos;
    }
}
