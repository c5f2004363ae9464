/*
 * Turns plugin-specific event text for a given event type into an EventDataModel and reports
 * problems through the out list.
 */
using System.Collections.Generic;
using UniversalDataRouter.Plugin.Interface.Entities;
using UniversalDataRouter.Plugin.Interface.Entities.Enums;


namespace UniversalDataRouter.Plugin.Interface.Interfaces
{
    public interface IEventDataProvider
    {
        
        EventDataModel ConvertEventData(EventType type, string pluginEventData, out List<IPluginProblem> problems);
    }
}
