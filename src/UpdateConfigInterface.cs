/*
 * Exposes read-only update settings: directory paths, the update type, localization, the intern
 * address, custom URL and proxy flag, product and license identity, language and the component
 * list.
 */
namespace weldavik.webupdate.client
{
    using System;
    using System.Collections.Generic;
    using entities;
    public interface UpdateConfigInterface
    {
        DateTime DateOfLastUpdate { get; }
        string CurrentDir { get; }
        string UpdateDir { get; }
        string IniDir { get; }
        string ExeDir { get; }
        string ExeFilename { get; }
        string UserDir { get; }
        string SysDir { get; }
        string ProjectDir { get; }
        string ProjectTemplatesDir { get; }
        string TargetDir { get; }
        string ResourcesDir { get; }
        /// <summary>
        /// Type holds one of the UpdateType values NORMAL, SERVER, CLIENT or SHARED.
        /// </summary>
        UpdateType Type { get; }
        /// <summary>
        /// Localization is the same wrapper type that WebUpdateView uses to fetch its captions by
        /// key.
        /// </summary>
        LocalizationClr.ILocalizationWrapper Localization { get; }
        string InternAddress { get; }
        string CustomUrl { get; }
        bool InternProxy { get; }
        string ProductName { get; }
        string SysInfoId { get; }
        IList<string> Components { get; }
        string LicenseNo { get; }
        string Language { get; }
        bool IsRanorexQA { get; }
    }
}
