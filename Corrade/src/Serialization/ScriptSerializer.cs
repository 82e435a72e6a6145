/*
 * Turns objects into flat sequences of strings and fills objects back from CSV name/value pairs.
 * SerializeObject maps one value to zero or more strings by checking its runtime type in a fixed
 * order. Lists become an "index" marker followed by position/value runs, dictionaries become
 * alternating keys and values, and flags enums become one name per set flag. ObjectToCSV emits
 * each member's name followed by that member's serialized strings, walking either all fields then
 * all properties or a caller-given list of names. ObjectFromCSV looks up each named member,
 * switches on the runtime type of the member's current value and parses the text into that type;
 * FlagsToMask and ValueFromField resolve symbolic names by reflecting over a type's public static
 * fields.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Corrade.Helpers.Bits;
using OpenMetaverse;
using OpenMetaverse.Primitives;
using OpenMetaverse.Types;

namespace Corrade.Serialization
{
    /// <summary>
    /// Holds no state; every member is a static extension method that works only from its arguments
    /// and reflection.
    /// </summary>
    public static class ScriptSerializer
    {
        /// <summary>
        /// Serializes a SLObject to a collection of strings.
        /// </summary>
        /// <param name="data">an object</param>
        /// <returns>a collection of strings</returns>
        public static IEnumerable<string> SerializeObject(this object data)
        {
            // Pack empty data as empty string.
            if (data == null)
            {
                // A null still produces one element, so ObjectToCSV writes the member's name
                // followed by an empty value instead of dropping it.
                yield return string.Empty;
                yield break;
            }

            // Handle IList type.
            IList iList = data as IList;
            // IList is tested before IEnumerable<string>, so a string[] or List<string> takes the
            // indexed form ("index", "0", "a", ...) rather than being passed through flat.
            if (iList != null)
            {
                // The IList-typed variable makes overload resolution pick the private IList
                // overload; passing data, typed object, would resolve back to this method and
                // recurse without end.
                foreach (string element in SerializeObject(iList))
                {
                    yield return element;
                }
                yield break;
            }

            // Handle IDictionary type.
            var iDictionary = data as IDictionary;
            if (iDictionary != null)
            {
                // An empty dictionary yields no strings at all, so ObjectToCSV skips that member
                // entirely.
                foreach (string element in SerializeObject(iDictionary))
                {
                    yield return element;
                }
                yield break;
            }

            // Handle UUIDs.
            if (data is UUID)
            {
                yield return ((UUID)data).ToString();
                yield break;
            }

            // Handle CSV.
            var enumerable = data as IEnumerable<string>;
            if (enumerable != null)
            {
                // Any other sequence of strings is passed through unchanged, one output element
                // per input string.
                foreach (string element in enumerable)
                {
                    yield return element;
                }
                yield break;
            }

            // Handle Folder types.
            if (data is FolderType)
            {
                // FolderType, AssetType and Permissions are tested before the general Enum branch,
                // so they get the Utils or PermissionsSerializer text instead of their enum names.
                yield return Utils.FolderTypeToString((FolderType)data);
                yield break;
            }

            // Handle asset types.
            if (data is AssetType)
            {
                yield return Utils.AssetTypeToString((AssetType)data);
                yield break;
            }

            // Handle Permissions.
            if (data is Permissions)
            {
                yield return PermissionsSerializer.PermissionsToString((Permissions)data);
                yield break;
            }

            // Handle all other enumerators.
            var enumerator = data as Enum;
            if (enumerator != null)
            {
                // Both enum branches yield names rather than numbers, which ObjectFromCSV can
                // later parse back through Enum.TryParse or FlagsToMask.
                Type enumType = enumerator.GetType();
                //Handle flagged enumerators.
                if (enumType.GetCustomAttributes<FlagsAttribute>().Any())
                {
                    // Every nonzero defined value fully contained in the flags is named, including
                    // composite members: with A=1, B=2, AB=3 and a value of 3 the output is "A",
                    // "B", "AB".
                    foreach (dynamic flagEnumerator in Enum.GetValues(enumType))
                    {
                        if (flagEnumerator != 0 && enumerator.HasFlag(flagEnumerator))
                        {
                            yield return (string)Enum.GetName(enumType, flagEnumerator);
                        }
                    }
                    // A flags value of zero yields nothing, so ObjectToCSV leaves such a member
                    // out of the output.
                    yield break;
                }
                // Handle ordinary enumerators.
                yield return enumerator.ToString();
                yield break;
            }

            // The as DateTime? conversion unboxes a boxed DateTime and gives null for any other
            // type.
            var dateTime = data as DateTime?;
            if (dateTime != null)
            {
                // The value is formatted as it stands, with a literal 'T', six fractional-second
                // digits and a literal 'Z' appended.
                yield return dateTime.Value.ToString("yyyy-MM-ddTHH:mm:ss.ffffffZ");
                yield break;
            }

            var timeSpan = data as TimeSpan?;
            if (timeSpan != null)
            {
                // The invariant "c" format gives [-][d.]hh:mm:ss[.fffffff]; for example, one day
                // and two hours becomes "1.02:00:00".
                yield return timeSpan.Value.ToString("c");
                yield break;
            }

            // Handle decimals.
            if (data is decimal)
            {
                // The en-US culture fixes '.' as the decimal separator regardless of the machine's
                // culture.
                yield return ((decimal)data).ToString(Utils.EnUsCulture);
                yield break;
            }

            // Handle all other types.
            string converted = data.ToString();
            decimal value;
            // Plain strings also reach this point, because string implements neither IList nor
            // IEnumerable<string>, so numeric-looking text is rewritten in normalized form: "007"
            // becomes "7" and "+5" becomes "5".
            if (decimal.TryParse(converted, NumberStyles.Float, Utils.EnUsCulture, out value))
            {
                yield return value.ToString(Utils.EnUsCulture);
            }
            else
            {
                // An object whose ToString is null or empty yields a single empty string.
                if (string.IsNullOrEmpty(converted))
                {
                    yield return string.Empty;
                    yield break;
                }
                // Strings are always serialized as is.
                yield return converted;
            }
        }

        /// <summary>
        /// Copies the values of members inside a structure from a CSV string.
        /// NOTE: There is type-strictness and values are copied based on
        /// type/field correlation.
        /// </summary>
        /// <param name="structure">the structure to copy values to</param>
        /// <param name="csv">the csv string to copy values from</param>
        /// <returns>the updated structure</returns>
        public static T ObjectFromCSV<T>(this T structure, CSV csv)
        {
            // Each pair is a member name followed by the text to parse into that member.
            foreach (var element in csv.ToKeyValue())
            {
                string elementName = element.Key;
                string elementValue = element.Value;
                // Names matching no field or property are ignored.
                object fpInfo = structure.GetFPInfo(elementName);
                if (fpInfo == null)
                    continue;
                // The switch tests the member's current value, so a member currently holding null
                // matches no case and is never assigned; a null string member therefore stays
                // null.
                object elementType = Reflection.wasGetInfoValue(fpInfo, structure);
                switch (elementType)
                {
                    // Permissions text is converted without any success check, so whatever
                    // StringToPermissions returns is stored.
                    case Permissions:
                        fpInfo.wasSetInfoValue(ref structure, PermissionsSerializer.StringToPermissions(elementValue));
                        continue;
                    case ParcelStatus:
                        ParcelStatus parcelStatus;
                        // Enum.TryParse accepts a name, comma-separated names or a number,
                        // case-sensitively. On failure it leaves 0 in the out value, and
                        // FlagsToMask then adds only the recognized names: "A,Bogus" sets A alone,
                        // while text with no known name stores 0. The same applies to the five
                        // enum cases below.
                        if (!Enum.TryParse(elementValue, out parcelStatus))
                        {
                            FlagsToMask(elementValue, ref parcelStatus);
                        }
                        fpInfo.wasSetInfoValue(ref structure, parcelStatus);
                        continue;
                    case ParcelFlags:
                        ParcelFlags parcelFlags;
                        if (!Enum.TryParse(elementValue, out parcelFlags))
                        {
                            FlagsToMask(elementValue, ref parcelFlags);
                        }
                        fpInfo.wasSetInfoValue(ref structure, parcelFlags);
                        continue;
                    case GroupPowers:
                        GroupPowers groupPowers;
                        if (!Enum.TryParse(elementValue, out groupPowers))
                        {
                            FlagsToMask(elementValue, ref groupPowers);
                        }
                        fpInfo.wasSetInfoValue(ref structure, groupPowers);
                        continue;
                    case Bumpiness:
                        Bumpiness bumpiness;
                        if (!Enum.TryParse(elementValue, out bumpiness))
                        {
                            FlagsToMask(elementValue, ref bumpiness);
                        }
                        fpInfo.wasSetInfoValue(ref structure, bumpiness);
                        continue;
                    case Shininess:
                        Shininess shininess;
                        if (!Enum.TryParse(elementValue, out shininess))
                        {
                            FlagsToMask(elementValue, ref shininess);
                        }
                        fpInfo.wasSetInfoValue(ref structure, shininess);
                        continue;
                    case MappingType:
                        MappingType mappingType;
                        if (!Enum.TryParse(elementValue, out mappingType))
                        {
                            FlagsToMask(elementValue, ref mappingType);
                        }
                        fpInfo.wasSetInfoValue(ref structure, mappingType);
                        continue;
                    case AttachmentPoint:
                        byte attachmentPoint;
                        // Byte-backed values accept either a number or the exact name of a public
                        // static field of the type. Text matching neither still writes 0, because
                        // the failed TryParse already zeroed the byte: "Nonsense" stores 0. The
                        // member receives a byte, not an enum value.
                        if (!byte.TryParse(elementValue, out attachmentPoint))
                        {
                            ValueFromField<AttachmentPoint>(elementValue, ref attachmentPoint);
                        }
                        fpInfo.wasSetInfoValue(ref structure, attachmentPoint);
                        continue;
                    case Tree:
                        byte treeType;
                        if (!byte.TryParse(elementValue, out treeType))
                        {
                            ValueFromField<Tree>(elementValue, ref treeType);
                        }
                        fpInfo.wasSetInfoValue(ref structure, treeType);
                        continue;
                    case Material:
                        byte materialType;
                        if (!byte.TryParse(elementValue, out materialType))
                        {
                            ValueFromField<Material>(elementValue, ref materialType);
                        }
                        fpInfo.wasSetInfoValue(ref structure, materialType);
                        continue;
                    case PathCurve:
                        byte pathCurveType;
                        if (!byte.TryParse(elementValue, out pathCurveType))
                        {
                            ValueFromField<PathCurve>(elementValue, ref pathCurveType);
                        }
                        fpInfo.wasSetInfoValue(ref structure, pathCurveType);
                        continue;
                    case PCode:
                        byte pCodeType;
                        if (!byte.TryParse(elementValue, out pCodeType))
                        {
                            ValueFromField<PCode>(elementValue, ref pCodeType);
                        }
                        fpInfo.wasSetInfoValue(ref structure, pCodeType);
                        continue;
                    case ProfileCurve:
                        byte profileCurve;
                        if (!byte.TryParse(elementValue, out profileCurve))
                        {
                            ValueFromField<ProfileCurve>(elementValue, ref profileCurve);
                        }
                        fpInfo.wasSetInfoValue(ref structure, profileCurve);
                        continue;
                    case HoleType:
                        byte holeType;
                        if (!byte.TryParse(elementValue, out holeType))
                        {
                            ValueFromField<HoleType>(elementValue, ref holeType);
                        }
                        fpInfo.wasSetInfoValue(ref structure, holeType);
                        continue;
                    case SculptType:
                        byte sculptType;
                        if (!byte.TryParse(elementValue, out sculptType))
                        {
                            ValueFromField<SculptType>(elementValue, ref sculptType);
                        }
                        fpInfo.wasSetInfoValue(ref structure, sculptType);
                        continue;
                    case UUID:
                        // Here and in every case below except string, a failed parse skips the
                        // member and it keeps its previous value.
                        if (!UUID.TryParse(elementValue, out UUID uuidValue))
                            continue;
                        fpInfo.wasSetInfoValue(ref structure, uuidValue);
                        continue;
                    case Color4:
                        Color4 color4Value = default(Color4);
                        if (!Color4.TryParse(elementValue, ref color4Value))
                            continue;
                        fpInfo.wasSetInfoValue(ref structure, color4Value);
                        continue;
                    case Vector3:
                        Vector3 vector3Value = default(Vector3);
                        if (!Vector3.TryParse(elementValue, ref vector3Value))
                            continue;
                        fpInfo.wasSetInfoValue(ref structure, vector3Value);
                        continue;
                    case Vector2:
                        Vector2 vector2Value = default(Vector2);
                        if (!Vector2.TryParse(elementValue, ref vector2Value))
                            continue;
                        fpInfo.wasSetInfoValue(ref structure, vector2Value);
                        continue;
                    case Vector3d:
                        Vector3d vector3dValue = default(Vector3d);
                        if (!Vector3d.TryParse(elementValue, ref vector3dValue))
                            continue;
                        fpInfo.wasSetInfoValue(ref structure, vector3dValue);
                        continue;
                    case Vector4:
                        Vector4 vector4Value = default(Vector4);
                        if (!Vector4.TryParse(elementValue, ref vector4Value))
                            continue;
                        fpInfo.wasSetInfoValue(ref structure, vector4Value);
                        continue;
                    case Quaternion:
                        Quaternion quaternionValue = default(Quaternion);
                        if (!Quaternion.TryParse(elementValue, ref quaternionValue))
                            continue;
                        fpInfo.wasSetInfoValue(ref structure, quaternionValue);
                        continue;
                    case bool:
                        if (!bool.TryParse(elementValue, out bool booleanValue))
                            continue;
                        fpInfo.wasSetInfoValue(ref structure, booleanValue);
                        continue;
                    case char:
                        if (!char.TryParse(elementValue, out char charValue))
                            continue;
                        fpInfo.wasSetInfoValue(ref structure, charValue);
                        continue;
                    case decimal:
                        // The en-US culture with NumberStyles.Float accepts a '.' decimal point, a
                        // sign and an exponent.
                        if (!decimal.TryParse(elementValue, NumberStyles.Float, Utils.EnUsCulture, out decimal decimalValue))
                            continue;
                        fpInfo.wasSetInfoValue(ref structure, decimalValue);
                        continue;
                    case byte:
                        if (!byte.TryParse(elementValue, out byte byteValue))
                            continue;
                        fpInfo.wasSetInfoValue(ref structure, byteValue);
                        continue;
                    case int:
                        // int, uint and float use en-US, while byte, bool, char and DateTime parse
                        // with the current culture.
                        if (!int.TryParse(elementValue, NumberStyles.Integer, Utils.EnUsCulture, out int integerValue))
                            continue;
                        fpInfo.wasSetInfoValue(ref structure, integerValue);
                        continue;
                    case uint:
                        if (!uint.TryParse(elementValue, NumberStyles.Integer, Utils.EnUsCulture, out uint unsignedValue))
                            continue;
                        fpInfo.wasSetInfoValue(ref structure, unsignedValue);
                        continue;
                    case float:
                        if (
                            !float.TryParse(elementValue, NumberStyles.Float, Utils.EnUsCulture,
                                            out float floatValue))
                            continue;
                        fpInfo.wasSetInfoValue(ref structure, floatValue);
                        continue;
                    case long:
                        if (
                            !long.TryParse(elementValue, NumberStyles.Float, Utils.EnUsCulture,
                                           out long longValue))
                            continue;
                        fpInfo.wasSetInfoValue(ref structure, longValue);
                        continue;
                    case DateTime:
                        // No format is given, so the accepted date layouts depend on the current
                        // culture.
                        if (!DateTime.TryParse(elementValue, out DateTime dateTimeValue))
                            continue;
                        fpInfo.wasSetInfoValue(ref structure, dateTimeValue);
                        continue;
                    case string:
                        // Text is stored verbatim, including an empty string, because no parse can
                        // fail here.
                        fpInfo.wasSetInfoValue(ref structure, elementValue);
                        continue;
                }
            }

            // The structure was taken by value, so for a struct the updates exist only in this
            // returned copy and the caller must use it.
            return structure;
        }

        /// <summary>
        /// Creates a CSV string from a structure.
        /// </summary>
        /// <param name="structure"></param>
        /// <returns>a CSV string</returns>
        public static IEnumerable<string> ObjectToCSV<T>(this T structure)
        {
            // A null reference, or a struct equal to its default with all members zero, produces
            // no output at all.
            if (structure == null || structure.Equals(default(T)))
                yield break;

            // Serialize all fields.
            foreach (FieldInfo fi in structure.GetFieldsInfo())
            {
                // A null entry from GetFieldsInfo is skipped.
                if (fi == null)
                    continue;

                // A null member serializes to a single empty string, so its name is still emitted.
                var obj = fi.GetValue(structure)
                    .SerializeObject();
                
                // The strings are materialized once so that emptiness is known before the name is
                // written; SerializeObject returns an iterator, so ToArray always runs.
                var elements = obj as string[] ?? obj.ToArray();
                if (!elements.Any())
                    continue;
                
                // The output is the name followed by all of the member's strings; a list member
                // Tags holding "x" gives "Tags", "index", "0", "x".
                yield return fi.Name;
                    
                foreach (string element in elements)
                {
                    yield return element;
                }
            }

            // Now serialize all properties.
            foreach (PropertyInfo pi in structure.GetPropertiesInfo())
            {
                // Properties follow all fields and go through the same skip and emit rules.
                if (pi == null)
                    continue;

                var obj = pi.GetValue(structure)
                    .SerializeObject();
                
                var elements = obj as string[] ?? obj.ToArray();
                if (!elements.Any())
                    continue;

                yield return pi.Name;

                foreach (string element in elements)
                {
                    yield return element;
                }
            }
        }

        /// <summary>
        ///     Creates a CSV string from a structure.
        /// </summary>
        /// <param name="query"></param>
        /// <param name="structure"></param>
        /// <returns>a CSV string</returns>
        public static IEnumerable<string> ObjectToCSV<T>(this T structure, IEnumerable<string> query)
        {
            // A struct equal to its default, or a null reference, yields nothing even when names
            // are requested.
            if (structure == null || structure.Equals(default(T)))
                yield break;

            // Serialize all specified fields.
            if (query != null)
            {
                // A null query yields nothing, empty names are dropped, output follows the query's
                // order, and a repeated name is emitted again.
                foreach (string field in query.Where(field => !string.IsNullOrEmpty(field)))
                {
                    var obj = structure.GetFP(field);
                    // Unlike the all-members overload, a member whose value is null, or a name
                    // GetFP cannot resolve, is left out entirely.
                    if (obj == null)
                        continue;

                    IEnumerable<string> serialized = obj.SerializeObject();

                    var elements = serialized as string[] ?? serialized.ToArray();
                    if (!elements.Any())
                        continue;

                    // The name is echoed exactly as the query gave it.
                    yield return field;

                    foreach (string element in elements)
                    {
                        yield return element;
                    }
                }
            }
        }

        /// <summary>
        /// Builds up flags from comma-separated names on top of the value passed in; ObjectFromCSV
        /// always passes 0 after a failed Enum.TryParse.
        /// </summary>
        private static void FlagsToMask<T>(string value, ref T parcelStatus) where T : struct
        {
            var fieldDictionary = new Dictionary<string, T>();

            // An enum's public static fields are its named members, giving an exact-case
            // name-to-value table.
            foreach (FieldInfo fieldInfo in typeof(T).GetFields(BindingFlags.Static | BindingFlags.Public))
            {
                object rf = fieldInfo.GetValue(null);
                if (rf != null)
                    fieldDictionary.Add(fieldInfo.Name, (T)rf);
            }

            // CSV splits the text into flag names; empty and unknown names are ignored and do not
            // stop the loop.
            foreach (string flag in new CSV(value))
            {
                if (string.IsNullOrEmpty(flag))
                    continue;
                if (!fieldDictionary.TryGetValue(flag, out T result))
                    continue;
                // SetMaskFlag applies each matched member to the accumulated value.
                parcelStatus.SetMaskFlag(result);
            }
        }

        /// <summary>
        /// Sets the byte value of the public static field of a type whose name matches the given name.
        /// </summary>
        /// <param name="name">the name to query</param>
        /// <param name="attachmentPoint"></param>
        private static void ValueFromField<T>(string name, ref byte attachmentPoint)
        {
            // An ordinal, case-sensitive linear search for a public static field named exactly as
            // the input.
            FieldInfo field = null;
            foreach (FieldInfo staticField in typeof(T).GetFields(BindingFlags.Static | BindingFlags.Public))
            {
                if (!string.Equals(name, staticField.Name, StringComparison.Ordinal))
                    continue;
                field = staticField;
                break;
            }
            // With no matching field, the caller's byte is left as it was.
            if (field == null)
                return;
            object value = field.GetValue(null);
            if (value == null)
                return;
            // Unboxing to byte requires the field's boxed value to be a byte or a byte-backed
            // enum.
            attachmentPoint = (byte) value;
        }

        private static IEnumerable<string> SerializeObject(this DictionaryEntry entry)
        {
            // Key strings come first, then value strings, with no separator: {"a": 1} gives "a",
            // "1", and a key or value that yields several strings runs straight into the next one.
            return SerializeObject(entry.Key).Concat(SerializeObject(entry.Value));
        }

        private static IEnumerable<string> SerializeObject(this IDictionary iDictionary)
        {
            // Entries are emitted in the dictionary's own enumeration order.
            foreach (DictionaryEntry entry in iDictionary)
            {
                foreach (var kv in SerializeObject(entry))
                {
                    yield return kv;
                }
            }
        }

        private static IEnumerable<string> SerializeObject(this IList iList)
        {
            // The marker is written even for an empty list, so an empty list yields just "index"
            // and ObjectToCSV still emits the member.
            yield return "index";
            // OfType drops null elements before Select numbers them, so indexes are consecutive
            // over non-null items: [a, null, b] gives "index", "0", "a", "1", "b". Nested lists
            // repeat the marker inside.
            foreach (var v in iList.OfType<object>().Select((value, index) => new {value, index}))
            {
                yield return v.index.ToString();
                foreach (string rv in SerializeObject(v.value))
                {
                    yield return rv;
                }
            }
        }
    }
}
