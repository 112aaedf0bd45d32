/*
 * Builds a score table keyed by video duration and resolution from JSON and answers lookups on it.
 * parseData(JObject) picks the entries whose "pc" field names this class. It passes each one's
 * "value" array to parseData(JArray), which appends one string dictionary per row to the shared
 * list. getValue and getScoreRange read that list.
 */
using AIDesktopTools.DataItems;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows;


namespace AIDesktopTools.APIScoreParser
{
    public class Replicate_Img2VideoAPI : APIScoreParserBase
    {
        //图生视频api分duraion which 算分
        private List<Dictionary<string, string>> values = new List<Dictionary<string, string>>();
        /// <summary>
        /// A row missing resolution, duration or value makes ToString throw on a null token, and
        /// the catch then ends the loop while keeping the rows already added. Nothing clears the
        /// list, so repeated calls keep appending.
        /// </summary>
        public void parseData(JArray data)
        {
            try
            {
                foreach (JObject item in data)
                {
                    Dictionary<string, string> valuePair = new Dictionary<string, string>
                    {
                        { "resolution", item["resolution"].ToString() },
                        { "duration", item["duration"].ToString() },
                        { "value", item["value"].ToString() }
                    };
                    values.Add(valuePair);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message);
            }
        }

        public List<Dictionary<string, string>> getValues()
        {
            return values;
        }

        /// <summary>
        /// Example: values 10, 25 and 15 give "10-25", and no rows give "0". Values that don't
        /// parse as a double are skipped.
        /// </summary>
        public string getScoreRange()
        {
            List<double> minListValue = values
                .Where(item => item.ContainsKey("value") && double.TryParse(item["value"], out _))
                .Select(item => double.Parse(item["value"]))
                .ToList();

            if (values.Count > 0)
            {
                double minValue = minListValue.Min();
                double maxValue = minListValue.Max();
                return $"{minValue}-{maxValue}";

            }
            return "0";
            
        }

        public void parseData(JObject jobj)
        {
            try
            {
                foreach (JProperty property in jobj.Properties())
                {
                    JObject obj = (JObject)property.Value;
                    string item_name = property.Name;
                    foreach (JProperty prop in obj.Properties())
                    {
                        if (prop.Name.Equals("pc") && prop.Value.ToString().Equals("Replicate_Img2VideoAPI"))
                        {
                            parseData((JArray)jobj[item_name]["value"]);
                            // break leaves only the inner loop, so every tagged top-level entry
                            // gets parsed.
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(ex.Message);
            }
        }

        /// <summary>
        /// Returns the value of the first row matching both numbers, else "0": rows (5, 720, 20)
        /// and (5, 1080, 30) with getValue(5, 1080) give "30". A stored field that isn't an integer
        /// makes int.Parse throw, and nothing here catches it.
        /// </summary>
        public string getValue(int duraion, int resolution)
        {
            string ret = "0";
            foreach (Dictionary<string, string> item in values)
            {
                if (int.Parse(item["duration"].ToString()) == duraion && int.Parse(item["resolution"].ToString()) == resolution)
                {
                    ret = item["value"].ToString();
                    break;
                }
            }
            return ret;
        }

        public string getValue(DurationItem durationItem, ResolutionItem resolutionItem) {
            return getValue(int.Parse(durationItem.Duration), int.Parse(resolutionItem.Resolution));
        }

    }
}
