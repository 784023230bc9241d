/*
 * Lists install event kinds: install, update, uninstall, prerequisite and activation change.
 */
using System.Text.Json;
using BriviNia.Core.Models.Products;

namespace BriviNia.Core.Models.Install;

public enum InstallEventType
{
    Install,
    Update,
    Uninstall,
    Prerequisite,
    ActivationChange,
}
