/*
 * Holds one player's synced phone state and writes it to, or reads it from, a fixed binary layout:
 * 2 bytes of flags, then screen, ringtone and wallpaper bytes, then a 4-byte volume, 9 bytes in
 * all. Clone and SameAs let a caller keep a copy and check whether anything changed.
 */
using System.IO;

namespace CompanyPhone
{
    // Phone state of one player, synced by the host
    internal sealed class PhoneStateData
    {
        internal PhoneFlags Flags;
        internal ScreenMode Screen;
        internal byte Ringtone;
        internal byte Wallpaper;
        internal float RingVolume = 0.8f;

        /// <summary>
        /// True if any bit of f is set in Flags, so passing several combined flags tests whether
        /// any one of them is set.
        /// </summary>
        internal bool Has(PhoneFlags f) => (Flags & f) != 0;

        internal void Write(BinaryWriter w)
        {
            w.Write((ushort)Flags);
            w.Write((byte)Screen);
            w.Write(Ringtone);
            w.Write(Wallpaper);
            w.Write(RingVolume);
        }

        /// <summary>
        /// Must read the fields in exactly the order Write uses, or every field after a mismatch is
        /// misread.
        /// </summary>
        internal static PhoneStateData Read(BinaryReader r) => new PhoneStateData
        {
            Flags = (PhoneFlags)r.ReadUInt16(),
            Screen = (ScreenMode)r.ReadByte(),
            Ringtone = r.ReadByte(),
            Wallpaper = r.ReadByte(),
            RingVolume = r.ReadSingle(),
        };

        /// <summary>
        /// The copy is shallow, but every field is a value type, so the copy does not change when
        /// the original does.
        /// </summary>
        internal PhoneStateData Clone() => (PhoneStateData)MemberwiseClone();

        /// <summary>
        /// Volume is compared with a 0.001 tolerance, so 0.8 and 0.8004 count as the same.
        /// </summary>
        internal bool SameAs(PhoneStateData o) => o != null && o.Flags == Flags && o.Screen == Screen
            && o.Ringtone == Ringtone && o.Wallpaper == Wallpaper
            && System.Math.Abs(o.RingVolume - RingVolume) < 0.001f;
    }
}
