/*
 * Source selection modelled as routes: nodes (sources and sinks) with their connectors, the
 * sources each sink can take, and the source each sink is on. The host asks for a new route
 * through onRoute. Also the content context: how suitable the device is for video and sound.
 */
using System;
using System.Collections.Generic;

namespace SOLNOTEC.BaseClass.EntityModel
{
    public class SOLNOTECMediaDevice
    {
        public bool hasNodeSubContainers { get; set; }
        public Dictionary<string, SOLNOTECMediaDeviceNode> nodes { get; set; }
        public Dictionary<string, SOLNOTECMediaDeviceConnector> connectors { get; set; }
        public Dictionary<string, SOLNOTECMediaDeviceAvailableRoute> availableRoutes { get; set; }
        public Dictionary<string, SOLNOTECMediaDeviceActiveRoute> activeRoutes { get; set; }

        public Action<Dictionary<string, SOLNOTECMediaDeviceActiveRoute>> onRoute;
    }

    public enum SOLNOTECMediaDeviceContentAttribute
    {
        Video,
        Audio
    }

    public enum SOLNOTECMediaDeviceConnectorType
    {
        Generic,
        Dedicated
    }

    public class SOLNOTECMediaDeviceNode
    {
        public string Entity { get; set; }
        public string Name { get; set; }
        public List<SOLNOTECMediaDeviceContentAttribute> ContentAttributes { get; set; }
        public string SubContainerId { get; set; }
    }

    public class SOLNOTECMediaDeviceConnector
    {
        public string Name { get; set; }
        public string Node { get; set; }
        public string Group { get; set; }
        public string SlotLabel { get; set; }
        public SOLNOTECMediaDeviceConnectorType Type { get; set; }
        public List<SOLNOTECMediaDeviceContentAttribute> ContentAttributes { get; set; }
    }

    public class SOLNOTECMediaDeviceAvailableRoute
    {
        public List<string> VideoSources { get; set; }
        public List<string> AudioSources { get; set; }
    }

    public class SOLNOTECMediaDeviceActiveRoute
    {
        public string Video { get; set; }
        public string Audio { get; set; }
    }

    public enum SOLNOTECMediaContentContextSuitability
    {
        None,
        Secondary,
        Primary
    }

    public class SOLNOTECMediaContentContext
    {
        public bool hasMicrophone { get; set; }
        public bool hasVideoCamera { get; set; }
        public SOLNOTECMediaContentContextSuitability videoDisplay { get; set; }
        public SOLNOTECMediaContentContextSuitability speaker { get; set; }
    }
}
