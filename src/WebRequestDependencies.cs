/*
 * Holds two static lists of assembly-qualified type names, written as "TypeName, AssemblyName",
 * grouped by profile.
 */
using System;
using Unity.IL2CPP.IoCServices;

namespace AlreTro
{
    // This is the list of references that are added to scenes but not propogated via scripts throughout managed code.
    public sealed class WebRequestDependencies
    {
        /// <summary>
        /// Three entries: the HTTP, file and FTP request creators from System.
        /// </summary>
        public static readonly string[] UnityProfile = new string[]
        {
            "System.Net.HttpRequestCreator, System",
            "System.Net.FileWebRequestCreator, System",
            "System.Net.FtpRequestCreator, System",
        };
        /// <summary>
        /// Thirty entries: the same three request creators first, then the URI converter,
        /// System.Net.Configuration section and element types, and System.ComponentModel
        /// converters. All are from System except the final System.Configuration entry.
        /// </summary>
        public static readonly string[] Net20Profile = new string[]
        {
            "System.Net.HttpRequestCreator, System",
            "System.Net.FileWebRequestCreator, System",
            "System.Net.FtpRequestCreator, System",
            "System.UriTypeConverter, System",
            "System.Net.Configuration.DefaultProxySection, System",
            "System.Net.Configuration.BypassElementCollection, System",
            "System.Net.Configuration.ProxyElement, System",
            "System.Net.Configuration.ModuleElement, System",
            "System.Net.Configuration.NetSectionGroup, System",
            "System.Net.Configuration.SettingsSection, System",
            "System.Net.Configuration.Ipv6Element, System",
            "System.Net.Configuration.NetConfigurationHandler, System",
            "System.Net.Configuration.WebRequestModuleHandler, System",
            "System.Net.Configuration.WebRequestModulesSection, System",
            "System.Net.Configuration.WebRequestModuleElementCollection, System",
            "System.Net.Configuration.WebRequestModuleElement, System",
            "System.Net.Configuration.HttpWebRequestElement, System",
            "System.Net.Configuration.PerformanceCountersElement, System",
            "System.Net.Configuration.ServicePointManagerElement, System",
            "System.Net.Configuration.SocketElement, System",
            "System.Net.Configuration.WebProxyScriptElement, System",
            "System.Net.Configuration.ConnectionManagementSection, System",
            "System.Net.Configuration.ConnectionManagementElementCollection, System",
			"System.ComponentModel.CollectionConverter, System",
            "System.ComponentModel.StringConverter, System",
            "System.ComponentModel.BooleanConverter, System",
            "System.ComponentModel.Int32Converter, System",
            "System.ComponentModel.TimeSpanConverter, System",
            "System.ComponentModel.EnumConverter, System",
            "System.Configuration.ExeConfigurationHost, System.Configuration",
        };
    }
}
