/*
 * Finds the assembly's direct subclasses of BaseInterface and BaseDataInterface, creates one
 * instance of each, and exposes their API-marked public methods as minimal-API routes.
 * ApiMapperExtensions.MapInterfaces builds an ApiMapper, whose MapInterfaces first fills the
 * shared instances list and then walks it to map each method, recording one "METHOD:path[:test
 * parameters]" string per route. Creation must come before mapping, because mapping reads only
 * that list. The recorded list is serialised to JSON and served on a GET path the caller chooses.
 */
using MShared.Common;
using System;
using System.Linq;
using System.Collections.Generic;
using Microsoft.AspNetCore.Builder;
using System.Reflection;
using MStation.Interfaces;
using System.Linq.Expressions;
using System.Text.Json;
using Microsoft.Extensions.Configuration;

namespace MStation.Features
{
    /// <summary>
    /// On a class it gives a path prefix and a default verb; on a method it gives the route segment
    /// and verb, where NONE defers to the class verb and then to GET.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method)]
    public class API : Attribute
    {
        public string Path { get; init; }
        public HttpMethod Method { get; init; }
        public enum HttpMethod { NONE = 0, GET = 1, POST = 2 }
        /// <summary>
        /// A null Path makes the mapper use "/" plus the method name.
        /// </summary>
        public API(HttpMethod method = HttpMethod.NONE) { this.Path = null; this.Method = method; }
        public API(string path, HttpMethod method = HttpMethod.NONE) { this.Path = path; this.Method = method; }
    }

    public class ApiMapper
    {
        readonly WebApplication app;
        readonly IConfigurationSection conf;
        private List<BaseInterface> instances = new List<BaseInterface>();
        private List<string> apis = new List<string>();
        public ApiMapper(WebApplication app, IConfigurationSection conf) { this.app = app; this.conf = conf; }
        public string MapInterfaces()
        {
            CreateInterfaceInstances();
            MapInterfaceInstanceMethods();
            return JsonSerializer.Serialize(apis);
        }

        private void CreateInterfaceInstances()
        {
            // 获取所有应用程序接口类型，创建对应实例
            List<Type> iface_types = Assembly.GetExecutingAssembly().GetTypes().ToList().FindAll(t => (t.BaseType == typeof(BaseInterface) || t.BaseType == typeof(BaseDataInterface)) && t != typeof(BaseInterface) && t != typeof(BaseDataInterface));
            // Only direct subclasses are picked up; data interfaces get the configuration section
            // through their constructor, the others need a parameterless one, and a failing
            // constructor is logged and that type skipped.
            iface_types.ForEach(t => {
                try
                {
                    // 创建应用实例对象
                    if (t.BaseType == typeof(BaseDataInterface)) instances.Add((BaseInterface)Activator.CreateInstance(t, new object[] { conf }));
                    else instances.Add((BaseInterface)Activator.CreateInstance(t));
                }
                catch (Exception e) { Logger.Error(this, e.Message + ", type=" + t.Name + "."); }
            });
        }

        private void MapInterfaceInstanceMethods()
        {
            instances.ForEach(i => {
                // A throw while mapping one instance is logged and ends mapping for the rest of
                // that instance's methods, while other instances are still mapped.
                try { MapInterfaceInstanceMethods(i); }
                catch (Exception e) { Logger.Error(this, e); }
            });
        }

        private void MapInterfaceInstanceMethods(BaseInterface inst)
        {
            // 获取接口类的 API 属性
            List<MethodInfo> iface_methods = inst.GetType().GetMethods().ToList();
            var cls = inst.GetType().GetCustomAttribute<API>();
            iface_methods.FindAll(m => m.GetCustomAttributes().Any(a => a is API)).ForEach(m => {
                // 根据属性映射接口方法
                var attr = m.GetCustomAttributes().ToList().Find(a => a is API) as API;
                var test = m.GetCustomAttributes().ToList().Find(a => a is ApiTest) as ApiTest;
                if (attr != null)
                {
                    // 不用 API 的路径，使用类名/方法名， 不用 API 方式时，默认使用 GET
                    var path = cls?.Path + (attr.Path ?? "/" + m.Name);
                    // Example: Query says NONE and its class says POST, so POST; with no class
                    // attribute cls?.Method is null, which is not NONE, so the ?? yields GET.
                    var meth = attr.Method != API.HttpMethod.NONE ? attr.Method : cls?.Method != API.HttpMethod.NONE ? cls?.Method ?? API.HttpMethod.GET : API.HttpMethod.GET;
                    // Entries look like "POST:/Tool/Query", with ":" and the ApiTest parameters
                    // added when that attribute is present.
                    apis.Add($"{meth}:{path}" + (test is not null ? $":{test?.Parameters}" : ""));
                    // The delegate is bound to inst, so every request to this route uses the one
                    // instance created at startup.
                    MapOneDelegate(this.app, meth, path, m.CreateDelegate(GetDelegateType(m), inst));
                }
            });
        }

        private void MapOneDelegate(WebApplication app, API.HttpMethod method, string path, Delegate handler)
        {
            switch (method)
            {
                case API.HttpMethod.POST: app.MapPost(path, handler); break;
                // Any verb other than POST, NONE included, is mapped as GET.
                default: app.MapGet(path, handler); break;
            }
        }

        private Type GetDelegateType(MethodInfo method)
        {
            // Parameter types followed by the return type form a Func type, e.g. Debug(string,
            // int, int) returning Task<bool> becomes Func<string, int, int, Task<bool>>.
            var pars = new List<Type>(method.GetParameters().Select(p => p.ParameterType));
            pars.Add(method.ReturnType);
            return Expression.GetFuncType(pars.ToArray());
        }
    }



    public static class ApiMapperExtensions
    {
        /// <summary>
        /// Maps every interface method and answers GET on path with the JSON list of the mapped APIs.
        /// </summary>
        public static void MapInterfaces(this WebApplication app, IConfigurationSection conf, string path)
        {
            var apis = new ApiMapper(app, conf).MapInterfaces();
            // The JSON is computed once, so this listing shows the routes that existed when this
            // call ran.
            app.MapGet(path, () => Results.Content(apis, "application/json"));
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class ApiTest : Attribute
    {
        public string Parameters { get; init; }
        public ApiTest(string pars) { this.Parameters = pars; }
    }

}
