/*
 * Limits MVC controller discovery to concrete, non-nested, non-generic classes from this assembly
 * that carry the controller attribute. Internal types therefore qualify, and this provider never
 * adds controllers from other assemblies.
 */
using System.Reflection;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Controllers;

namespace Dalnonix.Graph.Cms.ContentSources.DependencyInjection;

internal sealed class InternalMvcControllerFeatureProvider : ControllerFeatureProvider
{
    protected override bool IsController(TypeInfo typeInfo)
    {
        if (!typeInfo.IsClass || typeInfo.IsAbstract || typeInfo.IsNested || typeInfo.ContainsGenericParameters)
        {
            return false;
        }

        return typeInfo.Assembly == GetType().Assembly && typeInfo.IsDefined(typeof(ControllerAttribute));
    }
}
