/*
 * Reads an event message by searching for quote and brace characters instead of using a JSON
 * parser. The first quoted text names the event type. For PluginControl the next quoted text names
 * a client plugin, and the first object after it with matching braces is passed to that plugin's
 * ConvertEventData. The outcome is stored in Type, Data, PluginName and IsOk, and every problem is
 * added to the list the caller passes in. Example: {"PluginControl":{"DevA":{"Rate":5}}} gives the
 * type "PluginControl", the plugin "DevA" and the data {"Rate":5}.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using log4net;
using UniversalDataRouter.Plugin.Interface.Entities.Enums;
using UniversalDataRouter.Plugin.Interface.Entities.Problems;
using UniversalDataRouter.Plugin.Interface.Interfaces;

namespace UniversalDataRouter.Plugin.Interface.Entities
{
    public class EventInfoModel
    {
        public EventDataModel Data { get; private set; } = new EventDataModel();
        public string PluginName { get; private set; } = string.Empty;
        private readonly List<IClientPlugin> _clientPlugins;
        private static readonly ILog _Log = LogManager.GetLogger(MethodBase.GetCurrentMethod()?.DeclaringType);

        public EventInfoModel(List<IClientPlugin> clientPlugins)
        {
            _clientPlugins = clientPlugins;
        }

        public EventType Type { get; private set; }
        public bool IsOk { get; private set; }

        public void DeserializeFromJson(string jsonInfo, List<IPluginProblem> problems)
        {
            var isOk = true; //Local variable because return requires this. 
            // Any text before the first quote is skipped. The name is everything up to the next
            // quote, whatever JSON role that text plays.
            var typeFirst = jsonInfo.IndexOf('"'); //Find 1st quote
            if (typeFirst >= 0)
            {
                var typeSecond = jsonInfo.IndexOf('"', typeFirst + 1);
                if (typeSecond >= 0)
                {
                    var type = jsonInfo.Substring(typeFirst + 1, typeSecond - typeFirst - 1);
                    // string.Equals is an ordinal, case-sensitive comparison, so "startpublishing"
                    // does not match.
                    if (type.Equals(EventType.StartPublishing.ToString()))
                    {
                        Type = EventType.StartPublishing; //Process data in PreparePublishing and not here...
                    }
                    else if (type.Equals(EventType.StopPublishing.ToString()))
                    {
                        Type = EventType.StopPublishing;
                    }
                    else if (type.Equals(EventType.PluginControl.ToString()))
                    {
                        Type = EventType.PluginControl;
                        isOk = DeserializePluginControlFromJson(jsonInfo.Substring(typeSecond + 1), problems); //Process next part of json object
                    }
                }
            }

            // Type is only assigned when a name matches, so a missing or unknown name leaves Type
            // unchanged and is reported here.
            if (Type == EventType.Unknown)
            {
                var problem = "Invalid event info type detected";
                _Log.Error(problem);
                problems.Add(new PluginProblem(null, problem));
                isOk = false;
            }

            IsOk = isOk;
        }

        private bool DeserializePluginControlFromJson(string jsonInfo, List<IPluginProblem> problems)
        {
            // The result is true only when a plugin converted the data and the whole problems list
            // is empty, so problems the caller already had also make it false.
            var isOk = false;
            var pNameFirst = jsonInfo.IndexOf('"'); //Find 1st quote
            if (pNameFirst >= 0)
            {
                var pNameSecond = jsonInfo.IndexOf('"', pNameFirst + 1);
                if (pNameSecond >= 0)
                {
                    var pName = jsonInfo.Substring(pNameFirst + 1, pNameSecond - pNameFirst - 1);
                    // The first plugin with this exact name that also implements
                    // IEventDataProvider is used. A plugin with the same name but without that
                    // interface is skipped, and the search goes on.
                    foreach (var plugin in _clientPlugins)
                    {
                        if (!pName.Equals(plugin.Name)) continue;
                        if (!(plugin is IEventDataProvider epDataProvider)) continue;
                        var data = GetJsonObject(jsonInfo.Substring(pNameSecond + 1), problems);
                        // A missing object ends the search with PluginName still empty, so the
                        // check below adds a second problem after the one from GetJsonObject.
                        if (string.IsNullOrEmpty(data)) break;
                        Data = epDataProvider.ConvertEventData(Type, data, out var pluginProblems);
                        PluginName = plugin.Name;
                        problems.AddRange(pluginProblems);
                        isOk = problems.Count == 0;
                        break;
                    }
                }
            }

            // PluginName is only set on the successful path, so an unknown name, a plugin without
            // a provider and a missing object all end here.
            if (string.IsNullOrEmpty(PluginName))
            {
                var problem = "Invalid json plugin control object detected";
                _Log.Error(problem);
                problems.Add(new PluginProblem(null, problem));
            }
            return isOk;
        }

        /// <summary>
        /// Reads data from a json string until a complete object has been extracted
        /// </summary>
        /// <param name="jsonInfo"></param>
        /// <param name="problems"></param>
        /// <returns></returns>
        private static string GetJsonObject(string jsonInfo, List<IPluginProblem> problems)
        {
            var output = string.Empty;
            var firstBrace = jsonInfo.IndexOf('{'); //Search first brace
            if (firstBrace >= 0)
            {
                var searchPos = firstBrace + 1;
                // The counter starts at one for the opening brace. Each later '{' adds one and
                // each '}' takes one away, and the object ends where the counter reaches zero.
                var nestedBraces = 1; //First brace index is "0". 
                int lastBrace;
                do
                {
                    lastBrace = jsonInfo.IndexOfAny(new[] { '{', '}' }, searchPos); //search next brace or last brace
                    if (lastBrace >= 0)
                    {
                        if (jsonInfo[lastBrace] == '{') //Nested brace detected
                            nestedBraces++;

                        if (jsonInfo[lastBrace] == '}') //End brace detected
                            nestedBraces--;

                        searchPos = lastBrace + 1;
                    }
                    else
                    {
                        // If no closing brace follows, the counter is forced to zero only to leave
                        // the loop. lastBrace is then -1, so output stays empty.
                        nestedBraces = 0;
                    }
                } while (nestedBraces > 0);

                // Example: in :{"Rate":5}}} the first brace is at 1 and the '}' at 10 brings the
                // counter to zero, so the output is {"Rate":5}. The extra closing braces after it
                // are ignored.
                if (lastBrace >= 0)
                {
                    //Last brace found, complete object has been extracted
                    output = jsonInfo.Substring(firstBrace, lastBrace - firstBrace + 1);
                }
            }

            if (string.IsNullOrEmpty(output))
            {
                var problem = "Invalid json event data object detected";
                _Log.Error(problem);
                problems.Add(new PluginProblem(null, problem));
            }

            return output;
        }
    }
}
