/*
 * Wraps a single JObject parsed from a string and reads or changes values addressed by
 * dot-separated key paths such as "Object.key". Every path-based accessor goes through
 * TraversePath, which walks only through nested objects, so array elements cannot be reached by a
 * path. Parse never throws: bad input leaves an empty object. Missing paths and failed conversions
 * give fixed return values instead of exceptions: "" for strings, -1000000 for float and double,
 * -999999 for int and long, false for bool, and null for arrays and objects. Static helpers turn
 * JSON array text into lists.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;

namespace AIDesktopTools.Utils
{
    public class JSONParser
    {
        /// <summary>
        /// Null only while the parameterless constructor has been used and Parse has not run; path
        /// accessors then start from null and treat every path as missing.
        /// </summary>
        private JObject jsonObject = null;

        public JSONParser(string jsonString)
        {
            this.Parse(jsonString);
        }

        public JSONParser()
        {

        }

        public void Parse(string jsonString)
        {
            try
            {
                jsonObject = JObject.Parse(jsonString);
            }
            catch (Exception)
            {
                // Invalid JSON and JSON whose top level is not an object, such as an array, both
                // end here with an empty object.
                jsonObject = new JObject();
            }
        }

        /// <summary>
        /// Key与Value，同级关系。即两者隔着一个冒号:
        /// 1）举例 GetString（"Object.key"）返回值为：value，这里的key与value同级嵌套Object里面；
        /// 2）层级由点"."运算符表示；
        /// </summary>
        public string GetString(string path)
        {
            try
            {
                JToken value = this.TraversePath(path);
                if (value == null)
                {
                    return "";
                }

                // Containers come back as compact JSON text, such as {"a":1} without indentation;
                // scalars are converted to their string form.
                if (value.Type == JTokenType.Object || value.Type == JTokenType.Array)
                {
                    return value.ToString(Formatting.None);
                }

                return value.Value<string>();
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message);
            }

            return "";
        }

        public float GetFloat(string path)
        {
            try
            {
                var token = this.TraversePath(path);
                if (token == null)
                {
                    // -1000000 means the path is missing; the same value comes back when
                    // Value<float> cannot convert the token, such as a string "abc".
                    return -1000000;
                }

                return token.Value<float>();
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message ?? "");
            }

            return -1000000;
        }

        public double GetDouble(string path)
        {
            try
            {
                var token = this.TraversePath(path);
                if (token == null)
                {
                    // Same sentinel scheme as GetFloat, at double precision.
                    return -1000000;
                }

                return token.Value<double>();
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message ?? "");
            }

            return -1000000;
        }

        public bool IsPathExists(string path)
        {
            try
            {
                var token = this.TraversePath(path);
                // A key whose value is JSON null still counts as existing, because the lookup
                // returns a null-typed token rather than a C# null.
                return token != null;
            }
            catch (Exception)
            {

            }

            return false;
        }

        public int GetInt(string path)
        {
            // Unlike the other getters there is no outer try; each case below handles conversion
            // itself.
            var token = this.TraversePath(path);
            if (token == null)
            {
                return -999999;
            }


            switch (token.Type)
            {
                // A number that does not fit in an int makes Value<int> throw and ends in -999999.
                case JTokenType.Float:
                case JTokenType.Integer:
                    {
                        try
                        {
                            return token.Value<int>();
                        }
                        catch
                        {
                            return -999999;
                        }
                    }

                case JTokenType.String:
                    {
                        // Strings are parsed with the invariant culture and NumberStyles.Integer,
                        // which allows surrounding whitespace and a sign: " -42 " gives -42, while
                        // "4.2" or "1e3" fail and give -999999.
                        bool b = int.TryParse(token.Value<string>(), NumberStyles.Integer, CultureInfo.InvariantCulture.NumberFormat, out int result);
                        if (!b)
                        {
                            return -999999;
                        }

                        return result;
                    }

                case JTokenType.Boolean:
                    {
                        return (token.Value<bool>() ? 1 : 0);
                    }
                // Null, object, array and other token types have no integer meaning here.
                default:
                    {
                        return -999999;
                    }
            }
        }

        public long GetLong(string path)
        {
            try
            {
                var token = this.TraversePath(path);
                if (token == null)
                {
                    return -999999L;
                }

                return token.Value<long>();
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message);
            }

            return -999999L;
        }


        public bool GetBool(string path)
        {
            try
            {
                var token = this.TraversePath(path);
                if (token == null)
                {
                    return false;
                }

                return token.Value<bool>();
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message);
            }

            return false;
        }

        public JArray GetArray(string keyPath)
        {
            try
            {
                // The as cast never throws; a missing path or a token of another type gives null.
                JArray array = this.TraversePath(keyPath) as JArray;
                return array;
            }
            catch (Exception)
            {
                Trace.WriteLine(keyPath + " is not a JArray");
            }

            return null;
        }

        public JObject GetJObject(string keyPath)
        {
            try
            {
                JObject obj = this.TraversePath(keyPath) as JObject;
                return obj;
            }
            catch (Exception)
            {
                Trace.WriteLine(keyPath + " is not a JObject");
            }

            return null;
        }

        public string GetJSONString(string keyPath)
        {
            var token = this.TraversePath(keyPath);
            if (token != null)
            {
                return token.ToString(Formatting.Indented);
            }

            // A missing path gives the text of an empty object, "{}", rather than null.
            return (new JObject()).ToString();
        }

        /// <summary>
        /// 更新树上“键”对应的“值”，本方法是将path那一级的Value给替换了，
        /// Value的数据类型可以Json格式或者字符串；如果找不到path对应的层级将抛出异常
        /// </summary>
        /// <param name="keyPath">树结构中用“.”点连接符表示层级的路径</param>
        /// <param name="value"></param>
        public void UpdateValue(string keyPath, string value)
        {
            // The new value is always stored as a JSON string token, even when the text looks like
            // JSON. A missing path makes TraversePath return null, so this call throws a
            // NullReferenceException.
            this.TraversePath(keyPath).Replace(JToken.FromObject(value));
        }

        public void UpdateValue(JToken token, string keyPath, object value)
        {
            if (token == null)
            {
                return;
            }
            // The path is resolved from token instead of from the parsed root, and a path that is
            // not found changes nothing. JToken.FromObject serializes value, so numbers, objects
            // and lists keep their JSON types.
            var target = this.TraversePath(keyPath, token);
            if (target != null)
            {
                target.Replace(JToken.FromObject(value));
            }
        }

        private JToken TraversePath(string path)
        {
            return TraversePath(path, null);
        }

        /// <summary>
        /// 检索path指定的“键”在树上对应的token。
        /// 即使找不到path指定的键对应的token，也不会抛出异常，不过返回值为null。
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        private JToken TraversePath(string path, JToken currentToken = null)
        {
            if (currentToken == null)
            {
                currentToken = this.jsonObject;
            }
            // Splitting on '.' means a key that contains a dot cannot be addressed, and an empty
            // segment, as in "" or "a..b", looks up the key "".
            string[] keys = path.Split('.');
            foreach (var key in keys)
            {

                // Only objects are descended into; reaching a scalar or an array before the last
                // key ends the walk with null. On {"a":{"b":[1]}} the path "a.b" returns the
                // array, but "a.b.0" returns null.
                if (currentToken is JObject jObj)
                {
                    if (jObj.TryGetValue(key, out JToken child))
                    {
                        currentToken = child;
                        continue;
                    }
                }
                Trace.WriteLine($"JSON路径：{path},找不到属性 '{key}' .");
                return null;
            }
            return currentToken;
        }

        public JToken FindNodeByKeyVal(string nodeName, string nodeValue)
        {
            return FindNodeByKeyVal(jsonObject, nodeName, nodeValue);
        }

        /// <summary>
        /// 通过key value,匹配树上JProperty的key和value,返回包含满足上述条件的JProperty的对象
        /// </summary>
        /// <param name="root"></param>
        /// <param name="nodeName"></param>
        /// <param name="nodeValue"></param>
        /// <returns></returns>
        public JToken FindNodeByKeyVal(JToken root, string nodeName, string nodeValue)
        {
            // The search is depth-first in document order. Each property is tested before its own
            // value is searched, and the first hit wins. The value is compared through ToString,
            // so a string value matches its text without quotes and the number 5 matches "5". The
            // object that holds the property is returned, not the property itself.
            if (root.Type == JTokenType.Object)
            {
                foreach (JProperty child in root.Children<JProperty>())
                {
                    if (child.Name == nodeName && child.Value.ToString() == nodeValue)
                    {
                        return root;
                    }
                    JToken currentNode = FindNodeByKeyVal(child.Value, nodeName, nodeValue);
                    if (currentNode != null)
                    {
                        return currentNode;
                    }
                }
            }
            else if (root.Type == JTokenType.Array)
            {
                // Arrays are searched element by element; scalars fall through to null.
                foreach (JToken child in root.Children())
                {
                    JToken currentNode = FindNodeByKeyVal(child, nodeName, nodeValue);
                    if (currentNode != null)
                    {
                        return currentNode;
                    }
                }
            }
            return null;
        }

        public void SetJObjectByKeyValue(string path, string jsonString)
        {
            // Unlike Parse, invalid JSON here is not caught, and the exception reaches the caller.
            JObject child = JObject.Parse(jsonString);

            this.SetJObjectByKeyValue(path, child);
        }
        /// <summary>
        /// 将指定value下替换为jObj,如果找不到指定的value,或者对应的token是根节点，将什么都不做。
        /// </summary>
        /// <param name="path">移动到目标位置需要的路径</param>
        /// <param name="jObj"></param>
        public void SetJObjectByKeyValue(string path, JObject jObj)
        {
            JToken value = this.TraversePath(path);
            // Traversal passes only through objects, so a found token always sits under a
            // JProperty. A missing path changes nothing.
            if (value != null && value.Parent != null && value.Parent is JProperty property)
            {
                property.Value = jObj;
            }
        }

        public String ToJsonString()
        {
            // JToken.ToString() produces indented JSON.
            return this.jsonObject.ToString();
        }

        public JObject Get()
        {
            // Returns the live object, so changes made to it are seen by later calls on this
            // parser.
            return this.jsonObject;
        }

        public static List<Dictionary<string, object>> ToDictList(string jsonArrayString)
        {
            List<Dictionary<string, object>> result = new List<Dictionary<string, object>>();

            try
            {
                var array = JArray.Parse(jsonArrayString);
                // Any parse or conversion failure leaves the empty list created above.
                result = array.ToObject<List<Dictionary<string, object>>>();
            }
            catch (Exception)
            {

            }

            return result;
        }

        public static List<object> ToList(string jsonArrayString)
        {
            // Has no error handling: invalid JSON or a top level that is not an array throws to
            // the caller.
            return JArray.Parse(jsonArrayString).ToObject<List<object>>();
        }
    }
}
