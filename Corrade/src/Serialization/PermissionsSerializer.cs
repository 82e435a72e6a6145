/*
 * Converts OpenMetaverse Permissions to and from a 30-character text form made of five 6-character
 * segments, one for each mask, in the order base, everyone, group, next owner, owner. Each segment
 * holds the letters c, d, e, m, v and t at fixed positions for Copy, Damage, Export, Modify, Move
 * and Transfer, with '-' for a cleared bit. PermissionsToString writes this form.
 * StringToPermissions and TryParsePermissions read it back with the same segment layout and differ
 * only in how they report a wrong length.
 */
using OpenMetaverse;

namespace Corrade.Serialization
{
    public static class PermissionsSerializer
    {
        public static string PermissionsToString(this Permissions permissions)
        {
            // Builds one 6-character segment by testing the six flags in a fixed order. Bits
            // outside these six are not written, so they are lost on a round trip. For example,
            // Copy|Modify|Transfer gives "c--m-t".
            string Segment(PermissionMask o)
            {
                var segment = new System.Text.StringBuilder();

                if (!((uint)o & (uint)PermissionMask.Copy).Equals(0u))
                {
                    segment.Append('c');
                }
                else
                {
                    segment.Append('-');
                }

                if (!((uint)o & (uint)PermissionMask.Damage).Equals(0u))
                {
                    segment.Append('d');
                }
                else
                {
                    segment.Append('-');
                }

                if (!((uint)o & (uint)PermissionMask.Export).Equals(0u))
                {
                    segment.Append('e');
                }
                else
                {
                    segment.Append('-');
                }

                if (!((uint)o & (uint)PermissionMask.Modify).Equals(0u))
                {
                    segment.Append('m');
                }
                else
                {
                    segment.Append('-');
                }

                if (!((uint)o & (uint)PermissionMask.Move).Equals(0u))
                {
                    segment.Append('v');
                }
                else
                {
                    segment.Append('-');
                }

                if (!((uint)o & (uint)PermissionMask.Transfer).Equals(0u))
                {
                    segment.Append('t');
                }
                else
                {
                    segment.Append('-');
                }

                return segment.ToString();
            }

            // The segment order here must match the substring offsets used by both parsers, or
            // masks would be read back into the wrong fields.
            var builder = new System.Text.StringBuilder();

            builder.Append(Segment(permissions.BaseMask));
            builder.Append(Segment(permissions.EveryoneMask));
            builder.Append(Segment(permissions.GroupMask));
            builder.Append(Segment(permissions.NextOwnerMask));
            builder.Append(Segment(permissions.OwnerMask));

            return builder.ToString();
        }

        public static Permissions StringToPermissions(string permissions)
        {
            // Reads a segment one position at a time, ignoring case. Any character other than the
            // expected letter leaves that bit clear, not only '-'. For example, "CxEmzz" yields
            // Copy|Export|Modify.
            uint Segment(string o)
            {
                uint p = 0u;
                if (char.ToLower(o[0]).Equals('c'))
                    p |= (uint)PermissionMask.Copy;
                if (char.ToLower(o[1]).Equals('d'))
                    p |= (uint)PermissionMask.Damage;
                if (char.ToLower(o[2]).Equals('e'))
                    p |= (uint)PermissionMask.Export;
                if (char.ToLower(o[3]).Equals('m'))
                    p |= (uint)PermissionMask.Modify;
                if (char.ToLower(o[4]).Equals('v'))
                    p |= (uint)PermissionMask.Move;
                if (char.ToLower(o[5]).Equals('t'))
                    p |= (uint)PermissionMask.Transfer;
                return p;
            }

            // Null, empty, or any length other than exactly 30 gives NoPermissions rather than an
            // exception. The length check also ensures that each Segment call receives six
            // characters.
            if (string.IsNullOrEmpty(permissions) || !permissions.Length.Equals(30))
                return Permissions.NoPermissions;

            // The five 6-character slices start at offsets 0, 6, 12, 18 and 24 and are passed to
            // the Permissions constructor in that order.
            return new Permissions(
                Segment(permissions[..6]),
                Segment(permissions.Substring(6, 6)),
                Segment(permissions.Substring(12, 6)),
                Segment(permissions.Substring(18, 6)),
                Segment(permissions.Substring(24, 6))
            );
        }


        /// <summary>
        /// Parses exactly like StringToPermissions, but reports bad input through the return value:
        /// false with NoPermissions for null, empty or non-30-character strings, and true
        /// otherwise, even when every character is '-'.
        /// </summary>
        public static bool TryParsePermissions(this string permissions, out Permissions p)
        {
            uint Segment(string o)
            {
                uint result = 0u;
                if (char.ToLower(o[0]).Equals('c'))
                    result |= (uint)PermissionMask.Copy;
                if (char.ToLower(o[1]).Equals('d'))
                    result |= (uint)PermissionMask.Damage;
                if (char.ToLower(o[2]).Equals('e'))
                    result |= (uint)PermissionMask.Export;
                if (char.ToLower(o[3]).Equals('m'))
                    result |= (uint)PermissionMask.Modify;
                if (char.ToLower(o[4]).Equals('v'))
                    result |= (uint)PermissionMask.Move;
                if (char.ToLower(o[5]).Equals('t'))
                    result |= (uint)PermissionMask.Transfer;
                return result;
            }

            if (string.IsNullOrEmpty(permissions) || !permissions.Length.Equals(30))
            {
                p = Permissions.NoPermissions;
                return false;
            }

            p = new Permissions(
                Segment(permissions[..6]),
                Segment(permissions.Substring(6, 6)),
                Segment(permissions.Substring(12, 6)),
                Segment(permissions.Substring(18, 6)),
                Segment(permissions.Substring(24, 6))
            );
            return true;
        }
    }
}
