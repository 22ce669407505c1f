/*
 * Converts numbers and JSON text between regional formats that differ in their decimal and list
 * separator characters, packaged as a BepInEx plugin whose conversion methods are all static.
 * Incoming JSON goes first to JsonDetect, which guesses its source separators, then to
 * JsonChangeLocale, which rewrites it with the local separators, and only then to Json.NET;
 * SerializeObject can run the same rewrite on Json.NET output. The static mapping is shared state:
 * deserialization replaces it, the Parse methods read its local decimal character, and
 * GetLastConversionInfo reports it. Optional callbacks set through SetLogger receive progress
 * messages and, if asked, the full JSON before and after conversion.
 */
using BepInEx;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace ZenraTec
{
    /// <summary>
    /// BepInEx reads the plugin's id, display name and version from the three constants below
    /// through this attribute.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public class SmartConvert : BaseUnityPlugin
    {
        public const string Name = "Smart Convert Plug-In"; 
        public const string Guid = "org.zenratec.plugins.smartconvert"; 
        public const string Version = "1.0.3.0";

        /// <summary>
        /// One pair of separator characters: the decimal point inside numbers and the separator
        /// between list items, which in JSON are object members and array elements. The defaults
        /// are read from the current culture each time an instance is created.
        /// </summary>
        public class RegionSettings
        {
            public string fractionalCharacter { get; set; } = CultureInfo.CurrentCulture.NumberFormat.NumberDecimalSeparator;
            public string listCharacter { get; set; } = CultureInfo.CurrentCulture.TextInfo.ListSeparator;

            public RegionSettings() { }
            public RegionSettings(string fractionalCharacter, string listCharacter)
            {
                this.fractionalCharacter = fractionalCharacter;
                this.listCharacter = listCharacter;
            }
        }

        /// <summary>
        /// Pairs the format the text arrives in (source) with the format it is turned into (local);
        /// JsonChangeLocale replaces each source character with the matching local one.
        /// </summary>
        public class RegionMapping
        {
            public RegionSettings source { get; set; } = new RegionSettings();
            public RegionSettings local { get; set; } = new RegionSettings();

            public RegionMapping() { }
            /// <summary>
            /// Only the source side is given here; local keeps the current culture's separators
            /// from its default.
            /// </summary>
            public RegionMapping(string sourceFractionalCharacter, string sourceListCharacter)
            {
                source.fractionalCharacter = sourceFractionalCharacter;
                source.listCharacter = sourceListCharacter;
            }
            public RegionMapping(string sourceFractionalCharacter, string sourceListCharacter, string outputFractionalCharacter, string outputListCharacter)
            {
                source.fractionalCharacter = sourceFractionalCharacter;
                source.listCharacter = sourceListCharacter;
                local.fractionalCharacter = outputFractionalCharacter;
                local.listCharacter = outputListCharacter;
            }
            /// <summary>
            /// Swaps the two sides, so the result rewrites text from local format back to source
            /// format. For example, a mapping from '.' to ',' decimals reverses to one from ',' to
            /// '.'.
            /// </summary>
            public RegionMapping Reverse()
            {
                return new RegionMapping(local.fractionalCharacter, local.listCharacter, source.fractionalCharacter, source.listCharacter);
            }
        }

        /// <summary>
        /// Shared by the whole class: DeserializeObject replaces it with each detected mapping,
        /// JsonDetect writes its source side while detecting, the Parse methods read its local
        /// decimal, and GetLastConversionInfo reports it. It starts by mapping the current culture
        /// to itself.
        /// </summary>
        public static RegionMapping mapping = new RegionMapping();

        /// <summary>
        /// Null means no logging. The flow callback receives short progress messages, while the
        /// JSON callback receives whole texts before and after conversion.
        /// </summary>
        public static Action<string> loggingFlowCallback = null;
        public static Action<string> loggingJsonCallback = null;

        /// <summary>
        /// Function for initialization of BepInEx
        /// </summary>
        void Awake()
        {
            // Unity calls Awake once when the plugin's component is created, and the only work
            // done here is this log line with the plugin's full type name.
            UnityEngine.Debug.Log("Smart Convert Plugin: " + this.GetType().AssemblyQualifiedName + " Active.");
        }

        /// <summary>
        /// With fullJson true, the same callback also receives the full JSON texts. With fullJson
        /// false, an earlier JSON callback stays set, and passing null turns off only the flow
        /// logging.
        /// </summary>
        public static void SetLogger(Action<string> callback, bool fullJson)
        {
            loggingFlowCallback = callback;
            if(fullJson)
            {
                loggingJsonCallback = callback;
            }
        }

        /// <summary>
        /// Rebuilds the text so that it can be parsed with the current culture, then parses it. A
        /// null numberString throws at Length. The result is right only while
        /// mapping.local.fractionalCharacter matches the culture's decimal separator, which it does
        /// by default.
        /// </summary>
        public static float ParseFloat(string numberString)
        {
            string temp = "";
            for (int q=0; q< numberString.Length; q++)
            {
                // Any character other than a digit, sign or exponent, not only the source decimal
                // point, becomes the local decimal character. For "1.5" with local "," the text
                // parsed is "1,5"; "1e5" is kept as it is.
                if("0123456789+-eE".Contains(numberString.Substring(q,1)))
                {
                    temp+= numberString.Substring(q, 1);
                }
                else
                {
                    temp += mapping.local.fractionalCharacter;
                }
            }
            if (loggingFlowCallback != null) { loggingFlowCallback("SmartConvert: ParseFloat: " + numberString + " -> " + temp); }
            float n = 0f;
            // The bool result is ignored, and a failed parse leaves n at 0, so bad input returns 0
            // instead of throwing.
            float.TryParse(temp, out n);
            return n;
        }

        /// <summary>
        /// Uses the same rewrite as ParseFloat. decimal.TryParse without a style uses
        /// NumberStyles.Number, which allows no exponent, so input such as '1e5' gives 0 here,
        /// while the float and double versions read it.
        /// </summary>
        public static decimal ParseDecimal(string numberString)
        {
            string temp = "";
            for (int q = 0; q < numberString.Length; q++)
            {
                if ("0123456789+-eE".Contains(numberString.Substring(q, 1)))
                {
                    temp += numberString.Substring(q, 1);
                }
                else
                {
                    temp += mapping.local.fractionalCharacter;
                }
            }
            if (loggingFlowCallback != null) { loggingFlowCallback("SmartConvert: ParseDecimal: " + numberString + " -> " + temp); }
            decimal n = 0m;
            decimal.TryParse(temp, out n);
            return n;
        }

        /// <summary>
        /// float is the C# name for Single, so this method returns the same result as ParseFloat.
        /// </summary>
        public static float ParseSingle(string numberString)
        {
            string temp = "";
            for (int q = 0; q < numberString.Length; q++)
            {
                if ("0123456789+-eE".Contains(numberString.Substring(q, 1)))
                {
                    temp += numberString.Substring(q, 1);
                }
                else
                {
                    temp += mapping.local.fractionalCharacter;
                }
            }
            if (loggingFlowCallback != null) { loggingFlowCallback("SmartConvert: ParseSingle: " + numberString + " -> " + temp); }
            float n = 0f;
            float.TryParse(temp, out n);
            return n;
        }

        /// <summary>
        /// Uses the same rewrite as ParseFloat, parsed at double precision; a failed parse again
        /// returns 0.
        /// </summary>
        public static double ParseDouble(string numberString)
        {
            string temp = "";
            for (int q = 0; q < numberString.Length; q++)
            {
                if ("0123456789+-eE".Contains(numberString.Substring(q, 1)))
                {
                    temp += numberString.Substring(q, 1);
                }
                else
                {
                    temp += mapping.local.fractionalCharacter;
                }
            }
            if (loggingFlowCallback != null) { loggingFlowCallback("SmartConvert: ParseDouble: " + numberString + " -> " + temp); }

            double n = 0.0;
            double.TryParse(temp, out n);
            return n;
        }

        public static class Json
        {          
            public static T DeserializeObject<T>(string json)
            {
                if (loggingFlowCallback != null) { loggingFlowCallback("SmartConvert: DeserializeObject"); }
                // Detection has to come before the rewrite, because the rewrite needs the source
                // characters. Storing the result in the shared field also means later Parse calls
                // and GetLastConversionInfo see this document's format.
                mapping = JsonDetect(json);
                json = JsonChangeLocale(json,mapping);
                // With local '.' and ',', the text '{"a":1,5;"b":2}', detected as ',' and ';',
                // reaches Json.NET as '{"a":1.5,"b":2}'.
                return JsonConvert.DeserializeObject<T>(json);
            }

            /// <summary>
            /// The mapping parameter hides the shared field, so the shared mapping is never touched
            /// here. When a mapping is given, its source characters are looked for in Json.NET's
            /// output and replaced with its local ones; with null, Json.NET's text is returned
            /// unchanged.
            /// </summary>
            public static string SerializeObject(object obj, Formatting formatting, RegionMapping mapping = null)
            {
                if (loggingFlowCallback != null) { loggingFlowCallback("SmartConvert: SerializeObject"); }
                string temp = JsonConvert.SerializeObject(obj, formatting);
                if(mapping!=null)
                {
                    temp = JsonChangeLocale(temp, mapping);
                }
                return temp;
            }

            public static string GetLastConversionInfo()
            {
                // Built from the shared mapping, so it describes the latest detection, or the
                // starting culture mapping if no detection has run yet.
                string info = "{ \"Source\": {\"List\": \"" + mapping.source.listCharacter + "\", \"Number\": \"" + mapping.source.fractionalCharacter + "\"}, \"Local\": {\"List\": \"" + mapping.local.listCharacter + "\", \"Number\": \"" + mapping.local.fractionalCharacter + "\"} }";
                if (loggingFlowCallback != null) { loggingFlowCallback("SmartConvert: " + info); }
                return info;
            }
         
            /// <summary>
            /// Guesses the source list and decimal characters in two passes over a copy of the JSON
            /// with all string contents removed, and copies the local side from the shared mapping.
            /// Any exception on the way is rethrown wrapped, with the original as inner exception.
            /// </summary>
            public static RegionMapping JsonDetect(string json)
            {
                try
                {
                    if (loggingFlowCallback != null) { loggingFlowCallback("SmartConvert: Detecting Regsion Settings Based On Json File"); }

                    string editedJson = "";
                    bool stringMode = false;
                    for (int q=0; q< json.Length; q++)
                    {
                        // Outside a string every character is copied; a string's contents are
                        // dropped and "{Blah}" is put after its opening quote, so a colon or digit
                        // inside a key or value never reaches the detection below. An escaped
                        // character, a quote among them, is dropped with its backslash.
                        if (stringMode && json.Substring(q, 1) == "\\") { q++; continue; }
                        if (!stringMode) { editedJson += json.Substring(q, 1); }
                        if ((json.Substring(q, 1) == "\""))
                        {
                            stringMode = !stringMode;
                            // The opening quote is copied by the step above and followed by the
                            // marker, and the closing quote is added here. For example,
                            // '{"k":"a:b"}' becomes '{"{Blah}":"{Blah}"}'.
                            if (stringMode) { editedJson += "{Blah}"; } else { editedJson += json.Substring(q, 1); }
                        }
                    }

                    // List separator: a string value that is not the last member of its object is
                    // followed by the separator. The search starts after the first colon.
                    mapping.source.listCharacter = editedJson.Substring(editedJson.IndexOf(":") + 1).Trim();
                    // Skips forward colon by colon until a value that starts with a quote, which
                    // is a string value, and is not the last member of its object; if no colon is
                    // left, the list character is empty and the current culture's separator is
                    // used instead.
                    while (!mapping.source.listCharacter.StartsWith("\"") || mapping.source.listCharacter.Substring("\"{Blah}\"".Length).Trim().StartsWith("}"))
                    {
                        if (mapping.source.listCharacter.IndexOf(":") > 0)
                        {
                            mapping.source.listCharacter = mapping.source.listCharacter.Substring(mapping.source.listCharacter.IndexOf(":") + 1).Trim();
                        }
                        else
                        {
                            mapping.source.listCharacter = "";
                            break;
                        }
                    }
                    if (mapping.source.listCharacter != "")
                    {
                        // For '"{Blah}";"{Blah}":2}', cutting after the first quote and then after
                        // the next one leaves ';"{Blah}":2}', whose first character ';' is the
                        // separator.
                        mapping.source.listCharacter = mapping.source.listCharacter.Substring(mapping.source.listCharacter.IndexOf("\"") + 1).Trim();
                        mapping.source.listCharacter = mapping.source.listCharacter.Substring(mapping.source.listCharacter.IndexOf("\"") + 1).Trim();
                        mapping.source.listCharacter = mapping.source.listCharacter.Substring(0, 1);
                    }
                    else
                    {
                        // This is reached for text such as '{"a":1,"b":2}', which has no string
                        // value to learn the separator from.
                        mapping.source.listCharacter = CultureInfo.CurrentCulture.TextInfo.ListSeparator;
                    }
                    if (loggingFlowCallback != null) { loggingFlowCallback("SmartConvert: Json File List Separator Is '" + mapping.source.listCharacter + "'"); }

                    // Decimal character: walks the text colon by colon and tests each value that
                    // is not a string, array, object, true, false or null, that is, a number.
                    // Array elements never follow a colon directly, so they are never tested.
                    mapping.source.fractionalCharacter = editedJson;
                    while (mapping.source.fractionalCharacter.Contains(":"))
                    {
                        mapping.source.fractionalCharacter = mapping.source.fractionalCharacter.Substring(mapping.source.fractionalCharacter.IndexOf(":") + 1).Trim();
                        if (
                            (!mapping.source.fractionalCharacter.StartsWith("\"")) &&
                            (!mapping.source.fractionalCharacter.StartsWith("[")) &&
                            (!mapping.source.fractionalCharacter.StartsWith("{")) &&
                            (!mapping.source.fractionalCharacter.StartsWith("true")) &&
                            (!mapping.source.fractionalCharacter.StartsWith("false")) &&
                            (!mapping.source.fractionalCharacter.StartsWith("null"))
                           )
                        {
                            // Appending the list character and '}]' gives every cut a mark to
                            // find; the three cuts leave the text before the earliest list
                            // character, '}' or ']'. For '1,5}' with list ';', the text goes
                            // '1,5};}]', then '1,5}', then '1,5'.
                            string testValue = mapping.source.fractionalCharacter + mapping.source.listCharacter + "}]";
                            testValue = (testValue.IndexOf(mapping.source.listCharacter) > -1 ? testValue.Substring(0, testValue.IndexOf(mapping.source.listCharacter)) : testValue);
                            testValue = (testValue.IndexOf("}") > -1 ? testValue.Substring(0, testValue.IndexOf("}")) : testValue);
                            testValue = (testValue.IndexOf("]") > -1 ? testValue.Substring(0, testValue.IndexOf("]")) : testValue);
                            // Spaces and line breaks of pretty-printed JSON after the number are not
                            // part of it.
                            testValue = testValue.Trim();

                            // Index 0 is skipped so that a leading sign counts as part of the
                            // number. The first later character that is not a digit or a sign
                            // becomes the decimal character, so '1,5' gives ',' and '-0.25' gives
                            // '.'.
                            for (int q=1; q<testValue.Length; q++)
                            {
                                if (!"0123456789+-".Contains(testValue.Substring(q,1)))
                                {
                                    mapping.source.fractionalCharacter = testValue.Substring(q, 1);
                                    break;
                                }
                            }
                            // An integer such as '42' leaves the field holding the remaining text,
                            // not a single character, so the walk moves on to the next colon.
                            if (mapping.source.fractionalCharacter.Length == 1) { break; }
                        }
                    }
                    if (loggingFlowCallback != null) { loggingFlowCallback("SmartConvert: Json File Numeric Decimal Is '" + mapping.source.fractionalCharacter + "'"); }
                    // The new object keeps the shared mapping's local side, so repeated detections
                    // never change the target format.
                    return new RegionMapping(mapping.source.fractionalCharacter, mapping.source.listCharacter, mapping.local.fractionalCharacter, mapping.local.listCharacter);
                }
                catch(Exception ex)
                {
                    throw new Exception("Unable To Detect Json Format.", ex);
                }
            }

            /// <summary>
            /// Rewrites one character at a time. Outside strings, a character equal to the source
            /// decimal becomes the local decimal, and one equal to the source list separator
            /// becomes the local list separator. A setting matches only when it is exactly one
            /// character long, and exceptions are wrapped as in JsonDetect.
            /// </summary>
            public static string JsonChangeLocale(string json, RegionMapping mapping)
            {
                try
                {
                    if (loggingFlowCallback != null) { loggingFlowCallback("SmartConvert: Converting Json From " + mapping.source.fractionalCharacter + "|" + mapping.source.listCharacter + " To " + mapping.local.fractionalCharacter + "|" + mapping.local.listCharacter); }
                    if (loggingJsonCallback != null) { loggingJsonCallback("SmartConvert: Input:\r\n" + json); }

                    bool stringMode = false;
                    string editedJson = "";
                    for (int q = 0; q < json.Length; q++)
                    {
                        // Quotes switch string mode, so characters inside keys and string values
                        // are never replaced. An escaped character inside a string, a quote among
                        // them, is copied with its backslash and does not switch the mode.
                        if (stringMode && json.Substring(q, 1) == "\\" && q + 1 < json.Length)
                        {
                            editedJson += json.Substring(q, 2);
                            q++;
                        }
                        else if(json.Substring(q,1)=="\"")
                        {
                            stringMode = !stringMode;
                            editedJson += json.Substring(q, 1);
                        }
                        else if (!stringMode && (json.Substring(q, 1) == mapping.source.fractionalCharacter))
                        {
                            editedJson += mapping.local.fractionalCharacter;
                        }
                        else if (!stringMode && (json.Substring(q, 1) == mapping.source.listCharacter))
                        {
                            // Each input character is appended only once, so nothing is replaced
                            // twice. With source ',' and ';' and local '.' and ',', the text
                            // '[1,5;2]' becomes '[1.5,2]'.
                            editedJson += mapping.local.listCharacter;
                        }
                        else
                        {
                            editedJson += json.Substring(q, 1);
                        }
                    }
                    if (loggingJsonCallback != null) { loggingJsonCallback("SmartConvert: Output:\r\n" + editedJson); }
                    return editedJson;
                }
                catch (Exception ex)
                {
                    throw new Exception("Unable To Convert Json To Specified Format.", ex);
                }
            }
        }
    }
}
