/*
 * Keeps one shared loader that scans an assembly for exported types tagged with a Net45Module
 * attribute, records each under the name that attribute gives, and later builds instances of a
 * recorded type by name. LoadLibrary must run before register can find a name, and every object
 * register creates stays in a list for the loader's lifetime.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace RenneRa
{
    public class ModuleLoader
    {
        private static ModuleLoader _instance;
        private static readonly object padlock = new object();

        /// <summary>
        /// 每个Module实例的构建类型
        /// </summary>
        private Dictionary<string, System.Type> m_ModuleFactoryPool;
        private List<object> m_ModuleList;

        private ModuleLoader()
        {
            m_ModuleFactoryPool = new Dictionary<string, System.Type>();
            m_ModuleList = new List<object>();
        }

        public static ModuleLoader GetInstance()
        {
            lock (padlock)
            {
                // The null check sits inside the lock, so two threads calling at once cannot each
                // build a loader.
                if (_instance == null)
                {
                    _instance = new ModuleLoader();
                }
            }
            return _instance;
        }

        /* 加载模块到RenneRa服务器 */

        public bool LoadLibrary(string a_library)
        {
            try
            {
                /* 加载程序集 */
                Assembly _sys_plugin = Assembly.LoadFrom(a_library);
                Type[] _types = _sys_plugin.GetExportedTypes();
                /* 获取里面的插件类型 */
                foreach (Type _type in _types)
                {
                    /* 获得类型上定义的属性 */
                    foreach (Attribute _attr in Attribute.GetCustomAttributes(_type))
                    {
                        if (_attr is Net45Module)
                        {
                            var module_name = ((Net45Module)_attr).getName();
                            // The first type recorded under a name wins; later types claiming the
                            // same name are skipped without notice.
                            if (!this.m_ModuleFactoryPool.ContainsKey(module_name))
                            {
                                this.m_ModuleFactoryPool.Add(module_name, _type);
                            }
                        }
                    }
                }
                return true;
            }
            catch { }

            // Any exception while loading or scanning lands here, but types recorded before the
            // failure stay in the pool.
            return false;
        }

        public bool register(string a_className, params object[] a_params)
        {
            foreach (KeyValuePair<string, Type> kvp in this.m_ModuleFactoryPool)
            {
                if (kvp.Key == a_className)
                {
                    try
                    {
                        // The constructor is chosen to match a_params; if none matches or it
                        // throws, the loop moves on and false results.
                        var obj = System.Activator.CreateInstance(kvp.Value, a_params);
                        m_ModuleList.Add(obj);
                        return true;
                    }
                    catch { }
                }
            }
            return false;
        }
    };
}
