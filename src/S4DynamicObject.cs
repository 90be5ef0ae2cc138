using System;
using System.Collections;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace S4RestAPI;

/// <summary>
///     Dynamic object wrapper. Allows for easier access to data.
/// </summary>
public class S4DynamicObject: DynamicObject, IEnumerable
{
    private readonly JObject _jObject;
    private readonly JArray _jArray;

    /// <summary>
    ///     Default constructor that takes in a JSON string.
    /// </summary>
    /// <param name="json">JSON string containing data</param>
    public S4DynamicObject(string json)
    {
        using (var reader = new JsonTextReader(new StringReader(json)))
        {
            // Date parsing is off so date-like strings stay as they were written. Without this,
            // ToJson and ToLog would show them in a different form.
            reader.DateParseHandling = DateParseHandling.None;
            var token = JToken.ReadFrom(reader);

            if (token.Type == JTokenType.Object)
            {
                _jObject = (JObject)token;
            }
            else if (token.Type == JTokenType.Array)
            {
                _jArray = (JArray)token;
            }
            else
            {
                // A scalar JSON root such as a number or string becomes an empty object, so the
                // member accessors still work. The scalar value itself is lost.
                _jObject = new JObject();
            }
        }
    }

    /// <summary>
    ///     Constructor that takes in a JObject.
    /// </summary>
    /// <param name="jObject">JObject containing data</param>
    public S4DynamicObject(JObject jObject)
    {
        _jObject = jObject;
    }

    /// <summary>
    ///     Constructor that takes in a JArray.
    /// </summary>
    /// <param name="jArray">JArray containing data.</param>
    public S4DynamicObject(JArray jArray)
    {
        _jArray = jArray;
    }

    /// <summary>
    ///     Default constructor that initializes a JObject for use.
    /// </summary>
    public S4DynamicObject()
    {
        _jObject = new JObject();
    }

    /// <summary>
    ///     Constructor that takes an object value returned from the parent DynamicObject.
    ///     If the value is JObject or JArray, properties are available for access.
    /// </summary>
    /// <param name="value"></param>
    public S4DynamicObject(object value)
    {
        if (value is JObject jObj)
        {
            _jObject = jObj;
        }
        else if (value is JArray jArr)
        {
            _jArray = jArr;
        }
        else if (value is S4DynamicObject s4Obj)
        {
            // The JSON tokens of the other wrapper are shared, not copied, so changes through
            // either wrapper show in both.
            _jObject = s4Obj._jObject;
            _jArray = s4Obj._jArray;
        }
        else
        {
            // Any other CLR value is serialised through JObject.FromObject. A value that does not
            // serialise to a JSON object, such as a string or number, throws here.
            _jObject = JObject.FromObject(value);
        }
    }

    /// <inheritdoc />
    public override bool TryGetMember(GetMemberBinder binder, out object result)
    {
        // An array-backed wrapper has no members, so a member lookup reports failure. The dynamic
        // binder then raises its usual missing-member error.
        if (_jObject == null)
        {
            result = null;
            return false;
        }

        var jToken = _jObject[binder.Name];

        // A missing property returns true with null, so reading an absent field gives null rather
        // than an exception.
        if (jToken == null)
        {
            result = null;
            return true;
        }

        switch (jToken.Type)
        {
            case JTokenType.Object:
                result = new S4DynamicObject((JObject)jToken);
                break;
            case JTokenType.Null:
                result = null;
                break;
            case JTokenType.Array:
                result = new S4DynamicObject((JArray)jToken);
                break;
            default:
                result = ((JValue)jToken).Value;
                break;
        }

        return true;
    }

    /// <inheritdoc />
    public override bool TrySetMember(SetMemberBinder binder, object value)
    {
        if (_jObject == null)
        {
            return false;
        }

        JToken valueToken;

        switch (value)
        {
            // A wrapped object or array is stored by reference, so later edits through the nested
            // wrapper show up in this object.
            case S4DynamicObject dynamicObject when dynamicObject._jObject != null:
                valueToken = dynamicObject._jObject;
                break;
            case S4DynamicObject dynamicObject when dynamicObject._jArray != null:
                valueToken = dynamicObject._jArray;
                break;
            case null:
                valueToken = JValue.CreateNull();
                break;
            default:
                valueToken = JToken.FromObject(value);
                break;
        }

        _jObject[binder.Name] = valueToken;

        return true;
    }

    /// <summary>
    ///     Get access to individual constituent data via an indexer, similarly to JObject.
    /// </summary>
    /// <param name="key">key to use as a string</param>
    public object this[string key]
    {
        get
        {
            if (_jObject == null)
            {
                return null;
            }

            var jToken = _jObject[key];
            if (jToken == null)
            {
                return null;
            }

            return jToken.Type switch
            {
                JTokenType.Object => new S4DynamicObject((JObject)jToken),
                JTokenType.Array => new S4DynamicObject((JArray)jToken),
                _ => ((JValue)jToken).Value
            };
        }
        set
        {
            if (_jObject == null)
            {
                return;
            }

            if (value is S4DynamicObject dynObj)
            {
                // This stores the wrapper's array when it has one, else its object. A wrapper
                // holding neither stores null.
                _jObject[key] = dynObj._jArray != null ? dynObj._jArray : dynObj._jObject;
            }
            else
            {
                _jObject[key] = value == null ? null : JToken.FromObject(value);
            }
        }
    }

    /// <summary>
    ///     Get access to individual constituent data via an indexer, similarly to JArray.
    /// </summary>
    /// <param name="index">index to use as an int</param>
    public object this[int index]
    {
        get
        {
            if (_jArray == null || index < 0 || index >= _jArray.Count)
            {
                return null;
            }

            var jToken = _jArray[index];
            return jToken.Type switch
            {
                JTokenType.Object => new S4DynamicObject((JObject)jToken),
                JTokenType.Array => new S4DynamicObject((JArray)jToken),
                _ => ((JValue)jToken).Value
            };
        }
        set
        {
            if (_jArray == null)
            {
                return;
            }
            // Writing past the end pads the array with JSON nulls. Setting index 5 on a 2-item
            // array adds nulls at 2-4 and then puts the value at 5. A negative index is not padded
            // and goes straight to the JArray indexer.
            if (index >= _jArray.Count)
            {
                // Fill in with nulls until we can add at desired index
                while (_jArray.Count <= index)
                {
                    _jArray.Add(JValue.CreateNull());
                }
            }

            if (value is S4DynamicObject dynObj)
            {
                // A wrapper holding neither an object nor an array leaves the slot unchanged,
                // which after padding is a JSON null.
                if (dynObj._jObject != null)
                {
                    _jArray[index] = dynObj._jObject;
                }
                else if (dynObj._jArray != null)
                {
                    _jArray[index] = dynObj._jArray;
                }
            }
            else
            {
                _jArray[index] = value == null ? JValue.CreateNull() : JToken.FromObject(value);
            }
        }
    }

    /// <summary>
    ///     Recursive identification of whether a given nested JSON property path exists.
    /// </summary>
    /// <param name="path">Dot-delineated path to check for.</param>
    public bool IsSet(string path)
    {
        var parts = path.Split('.');

        if (_jObject != null)
        {
            return IsSetRecursive(_jObject, parts, 0);
        }

        if (_jArray == null)
        {
            return false;
        }

        // For an array root, the path counts as set if any object element contains it.
        foreach (var jToken in _jArray)
        {
            if (jToken is JObject jObject && IsSetRecursive(jObject, parts, 0))
            {
                return true;
            }
        }

        return false;
    }

    private bool IsSetRecursive(JObject jObject, string[] parts, int index)
    {
        int? indexToCheck = null;
        var part = parts[index];

        // If this part contains an array, check against the given index (default 0)
        if (part.Contains('[') && part.Contains(']'))
        {
            // A part such as "tickets[2]" becomes the name "tickets" and the index 2. Text after
            // ']' is dropped. A non-integer index such as "x[a]" makes int.Parse throw, and that
            // is reported as not set.
            var indexParts = part.Split('[');
            part = indexParts[0];
            indexParts = indexParts[1].Split(']');
            try
            {
                indexToCheck = int.Parse(indexParts[0]);
            }
            catch (Exception)
            {
                return false;
            }
        }

        if (jObject[part] == null)
        {
            return false;
        }

        // If this is the last thing in the given path, verify that: it is set, the array contains the given index, or true
        if (index == parts.Length - 1)
        {
            if (indexToCheck == null)
            {
                return true;
            }

            // When the path ends on an indexed part, the index must be inside the array bounds. A
            // JSON null element still counts as set, because only a missing token is null here.
            if (jObject[part].Type == JTokenType.Array &&
                indexToCheck >= 0 &&
                indexToCheck < ((JArray)jObject[part])?.Count &&
                ((JArray)jObject[part])[(int)indexToCheck] != null)
                return true;

            return false;
        }

        switch (jObject[part].Type)
        {
            case JTokenType.Object:
                return IsSetRecursive((JObject)jObject[part], parts, ++index);
            case JTokenType.Array:
            {
                // If an index is specified, get it and dive down to check for the rest of the nested parts
                if (indexToCheck != null)
                {
                    if (jObject[part].Type == JTokenType.Array &&
                        indexToCheck >= 0 &&
                        indexToCheck < ((JArray)jObject[part]).Count &&
                        ((JArray)jObject[part])[(int)indexToCheck] != null)
                    {
                        // An indexed element that is a scalar or array cannot hold the rest of the
                        // path, so it falls through to false.
                        if (((JArray)jObject[part])[(int)indexToCheck] is JObject nestedJObject)
                        {
                            return IsSetRecursive(nestedJObject, parts, ++index);
                        }
                    }

                    return false;
                }

                // If no array index is specified, just check for nested parts
                foreach (var jToken in (JArray)jObject[part])
                {
                    if (jToken is JObject nestedJObject)
                    {
                        // ++index changes the local before the call, but the loop returns on the
                        // first JObject it finds. Only that element is ever checked, and later
                        // elements are never looked at.
                        return IsSetRecursive(nestedJObject, parts, ++index);
                    }
                }

                return false;
            }
            default:
                return false;
        }
    }

    /// <inheritdoc />
    public override string ToString()
    {
        // ToString is masked so that interpolating this object into log output does not leak
        // sensitive fields. Use ToJson for the unmasked form.
        return ToLog();
    }

    /// <summary>
    ///     Gets the JSON representation of this object.
    /// </summary>
    /// <returns>JSON representation of this object.</returns>
    public string ToJson()
    {
        if (_jObject != null)
        {
            return _jObject.ToString();
        }

        return _jArray != null ? _jArray.ToString() : "";
    }

    /// <summary>
    ///     Gets the JSON representation of this object, with sensitive fields masked.
    /// </summary>
    /// <returns>JSON representation of this object.</returns>
    public string ToLog()
    {
        if (_jObject != null)
        {
            // All masking runs on a deep clone, so logging never changes the data that ToJson or
            // the members return.
            var clone = (JObject)_jObject.DeepClone();
            // Responses that carry a "result" array get each entry masked. Other top-level fields
            // of that response are then not masked. Non-object entries are skipped.
            if (clone.ContainsKey("result") &&
                clone["result"] is JArray results)
            {
                foreach (var jToken in results)
                {
                    if (jToken is JObject jObject)
                    {
                        LogFieldMasking.MaskJson(jObject);
                    }
                }
            }
            else
            {
                LogFieldMasking.MaskJson(clone);
            }

            return clone.ToString();
        }

        if (_jArray != null)
        {
            var clone = (JArray)_jArray.DeepClone();
            foreach (var jToken in clone)
            {
                if (jToken is JObject jObject)
                {
                    LogFieldMasking.MaskJson(jObject);
                }
            }

            return clone.ToString();
        }

        return "";
    }

    /// <summary>
    ///     Return an enumerator that iterates through the properties of this object.
    /// </summary>
    /// <returns>IEnumerator</returns>
    public IEnumerator GetEnumerator()
    {
        // if this dynamic object is a JArray, iterate over JObjects in JArray
        // if this dynamic object is a JObject, iterate over the JProperties in JObject

        if (_jArray != null)
        {
            foreach (var jToken in _jArray)
            {
                // Non-object elements come back as empty wrappers, so the count matches the array
                // but scalar values are not exposed.
                yield return new S4DynamicObject(jToken as JObject ?? new JObject());
            }
        }
        else if (_jObject != null)
        {
            foreach (var property in _jObject.Properties())
            {
                // Object roots yield raw JProperty items, not wrappers.
                yield return property;
            }
        }
    }
}

internal class MaskingPattern
{
    public int firstUnmasked;
    public int lastUnmasked;

    public MaskingPattern(int firstUnmasked, int lastUnmasked)
    {
        this.firstUnmasked = firstUnmasked;
        this.lastUnmasked = lastUnmasked;
    }
}

internal static class LogFieldMasking
{
    /// <summary>
    /// Keys are dot paths from the object being masked, and any array along the way is walked
    /// element by element. Matching is case-sensitive, which is why "CardNumber" and "AccessToken"
    /// appear as separate top-level keys.
    /// </summary>
    internal static Dictionary<string, MaskingPattern> SENSITIVE_JSON_FIELDS =
        new Dictionary<string, MaskingPattern>()
        {
            {"card.number", new MaskingPattern(0, 0)},
            {"card.expirationDate", new MaskingPattern(0, 0)},
            {"card.securityCode.value", new MaskingPattern(0, 0)},
            {"credential.authToken", new MaskingPattern(0, 0)},
            {"credential.accessToken", new MaskingPattern(8, 12)},
            {"transaction.pin.block", new MaskingPattern(0, 0)},
            {"transaction.airline.tickets.passengerName", new MaskingPattern(0, 0)},
            {"clerk.numericId", new MaskingPattern(0, 0)},
            {"emv.tlvData", new MaskingPattern(0, 0)},
            {"customer.addressLine1", new MaskingPattern(0, 0)},
            {"customer.firstName", new MaskingPattern(0, 0)},
            {"customer.middleName", new MaskingPattern(0, 0)},
            {"customer.lastName", new MaskingPattern(0, 0)},
            {"customer.postalCode", new MaskingPattern(0, 0)},
            {"customer.emailAddress", new MaskingPattern(0, 0)},
            {"customer.ipAddress", new MaskingPattern(0, 0)},
            {"customer.phoneNumber", new MaskingPattern(0, 0)},
            {"miraserv.longToken", new MaskingPattern(0, 0)},
            {"miraserv.shortToken", new MaskingPattern(0, 0)},
            {"miraserv.ucid", new MaskingPattern(0, 0)},
            {"reportingData.customerInfo.firstName", new MaskingPattern(0, 0)},
            {"reportingData.customerInfo.lastName", new MaskingPattern(0, 0)},
            {"reportingData.customerInfo.dateOfBirth", new MaskingPattern(0, 0)},
            {"p2pe.format", new MaskingPattern(0, 0)},
            {"p2pe.encryption.type", new MaskingPattern(0, 0)},
            {"p2pe.encryption.data", new MaskingPattern(0, 0)},
            {"p2pe.encryption.ksn", new MaskingPattern(0, 0)},
            {"p2pe.encryption.iv", new MaskingPattern(0, 0)},
            {"CardNumber", new MaskingPattern(0, 0)},
            {"AccessToken", new MaskingPattern(8, 12)}
        };

    /// <summary>
    /// Used for masking Header fields.
    /// </summary>
    internal static Dictionary<string, MaskingPattern> SENSITIVE_HEADER_FIELDS =
        new Dictionary<string, MaskingPattern>() {
        {"CardNumber", new MaskingPattern(0, 0)},
        {"AccessToken", new MaskingPattern(8, 12)}
    };

    internal static void MaskJson(JObject jObject)
    {
        foreach (var sensitiveJsonField in SENSITIVE_JSON_FIELDS)
        {
            MaskJsonField(jObject, sensitiveJsonField.Key, sensitiveJsonField.Value);
        }
    }

    internal static void MaskJsonField(JObject jObject, string path, MaskingPattern maskingPattern)
    {
        var parts = path.Split('.');
        MaskJsonFieldRecursive(jObject, parts, 0, maskingPattern);
    }

    private static void MaskJsonFieldRecursive(JObject jObject, string[] parts, int index,
        MaskingPattern maskingPattern)
    {
        var part = parts[index];

        if (index == parts.Length - 1)
        {
            if (jObject[part] == null || jObject[part].Type == JTokenType.Array || jObject[part].Type == JTokenType.Object)
            {
                return;
            }

            // Only the last path part is masked. The scalar is swapped for a masked string, so
            // numbers and booleans end up as strings in the log output. Object and array values at
            // that spot are left as they are.
            jObject[part] = MaskString(((JValue)jObject[part]).ToString(), maskingPattern);

            return;
        }

        if (jObject[part] == null)
        {
            return;
        }

        if (jObject[part].Type == JTokenType.Object)
        {
            MaskJsonFieldRecursive((JObject)jObject[part], parts, ++index, maskingPattern);
        }
        else if (jObject[part].Type == JTokenType.Array)
        {
            // Arrays along the path fan out, so every object element gets masked. This is unlike
            // IsSetRecursive, which stops at the first object element. Non-object elements are
            // skipped.
            foreach (var jToken in (JArray)jObject[part])
            {
                if (jToken is JObject nestedJObject)
                {
                    // index + 1 is used here, not ++index, because every element of the loop has
                    // to go to the same next level.
                    MaskJsonFieldRecursive(nestedJObject, parts, index + 1, maskingPattern);
                }
            }
        }
    }

    internal static string MaskHeader(string key, string value)
    {
        // Header lookup is an exact, case-sensitive key match. Headers not in the list pass
        // through unchanged.
        return !SENSITIVE_HEADER_FIELDS.ContainsKey(key) ?
            value :
            MaskString(value, SENSITIVE_HEADER_FIELDS[key]);
    }

    internal static string MaskString(string str, MaskingPattern maskingPattern)
    {
        // Each character is replaced by 'x' unless it falls in the first firstUnmasked or last
        // lastUnmasked positions. Example: a 24-character value with pattern (8, 12) keeps
        // characters 0-7 and 12-23 and masks 8-11. With (0, 0) every character is masked and the
        // length is kept. If the two counts add up to the length or more, nothing is masked.
        var masked = new System.Text.StringBuilder(str);

        for (var i = 0; i < masked.Length; ++i)
        {
            if (i >= maskingPattern.firstUnmasked && i < masked.Length - maskingPattern.lastUnmasked)
            {
                masked[i] = 'x';
            }
        }

        return masked.ToString();
    }
}
