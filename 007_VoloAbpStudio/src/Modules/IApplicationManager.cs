/*
 * Declares creating an ABP application from types and a module name, with an optional entry
 * module.
 */
using System;
using System.Collections.Generic;

namespace Volo.Abp.Studio.Modules;

public interface IApplicationManager
{
    IAbpApplication CreateApplication(IEnumerable<Type> types, string moduleName, Type? entryModule = null);
}
