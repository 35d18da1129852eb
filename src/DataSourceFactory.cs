using System;
using System.Collections.Generic;
using System.Reflection;
using Autodesk.Map.IM.Exchange.AddData.Framework;
using Autodesk.Map.IM.Exchange.AddData.Properties;

namespace Autodesk.Map.IM.Exchange.AddData
{
    /// <summary>
    /// This factory class creates and manages data sources.
    /// </summary>
    public class DataSourceFactory : IDataSourceFactory
    {
        /// <summary>
        /// Constructor.
        /// </summary>
        public DataSourceFactory()
        {
            // The default factory both probes and creates by name over every discovered type.
            InitAllDsTypes();
            _dsTypes = _allDsTypes;
        }

        /// <summary>
        /// Constructor of data source factory with custom data sources.
        /// </summary>
        /// <param name="dsTypes">List of custom data source types.</param>
        /// <param name="strict">
        /// True means only allow the custom data source types, 
        /// otherwise will combine the custom types with predefined types.
        /// </param>
        public DataSourceFactory(Type[] dsTypes, bool strict = false)
        {
            // Every custom type must implement IAddDataSource; otherwise construction fails before
            // any list is built.
            Type dsType = typeof(IAddDataSource);
            foreach (Type type in dsTypes)
            {
                if (type.GetInterface(dsType.FullName) == null)
                    throw new AddDataException(
                        string.Format(Resources.TypeNotDataSource, type.FullName, dsType.FullName));
            }

            _dsTypes = new List<Type>();
            _dsTypes.AddRange(dsTypes);

            // In strict mode both lists are the same instance, so named creation is limited to the
            // custom types too.
            if (strict)
            {
                _allDsTypes = _dsTypes;
            }
            else
            {
                // In non-strict mode probing still uses only the custom types, but creation by
                // class name can reach any discovered type.
                InitAllDsTypes();
            }
        }

        /// <summary>
        /// Valid data source types.
        /// </summary>
        virtual public List<Type> DataSourceTypes
        {
            get { return _dsTypes; }
        }

        /// <summary>
        /// All data source types those could be supported.
        /// </summary>
        virtual public List<Type> AllDataSourceTypes
        {
            get { return _allDsTypes; }
        }

        /// <summary>
        /// Create a valid data source instance based on data profile.
        /// </summary>
        /// <param name="profileSchema">A data source from this profile is desired.</param>
        /// <returns>An instance of IAddDataSource for the desired file.</returns>
        virtual public IAddDataSource CreateDataSource(AddDataProfileSchema profileSchema)
        {
            // Creation passes the profile as the only argument, both to a constructor and to the
            // static Create probe.
            IAddDataSource ds = null;
            Type[] ctorTypes = new Type[] { typeof(AddDataProfileSchema) };
            object[] ctorArgs = new object[] { profileSchema };
            ParameterModifier[] ctorParams = new ParameterModifier[1];
            ctorParams[0] = new ParameterModifier();
 
            // if data source is specified, try to create ds based on the type.
            if (profileSchema.DataSource != null)
            {
                // Matching is by exact, case-sensitive full type name against the profile's
                // DataSource value.
                foreach (Type dsType in _allDsTypes)
                {
                    if (dsType.FullName == profileSchema.DataSource)
                    {
                        ConstructorInfo ctor = dsType.GetConstructor(ctorTypes);
                        if (ctor != null)
                        {
                            try
                            {
                                // A failed constructor is unwrapped so the caller sees the real
                                // cause, not the reflection wrapper.
                                ds = ctor.Invoke(ctorArgs) as IAddDataSource;
                                break;
                            }
                            catch (TargetInvocationException e)
                            {
                                if (e.InnerException == null)
                                {
                                    throw e;
                                }
                                throw e.InnerException;
                            }
                        }
                        else
                        {
                            throw new AddDataException(
                                string.Format(Resources.DataSourceNoConstructor, profileSchema.DataSource));
                        }
                    }
                }

                // No type with that name was found, or its constructor returned something that is
                // not an IAddDataSource.
                if (ds == null)
                {
                    throw new AddDataException(
                        string.Format(Resources.DataSourceUnknownClass, profileSchema.DataSource));
                }
            }
            else
            {
                System.Exception ex = null;
                // Types are probed in list order and the first non-null result wins, so the order
                // of registration decides ties.
                foreach (Type dsType in _dsTypes)
                {
                    // Types without a static Create(AddDataProfileSchema) are skipped silently.
                    MethodInfo mi = dsType.GetMethod("Create", ctorTypes, ctorParams);
                    if (mi != null)
                    {
                        try
                        {
                            ds = mi.Invoke(null, ctorArgs) as IAddDataSource;
                        }
                        catch (TargetInvocationException e)
                        {
                            if (e.InnerException == null)
                            {
                                ex = e;
                            }
                            else
                            {
                                ex = e.InnerException;
                            }
                            // A probe that throws is treated as a non-match; only the last failure
                            // is kept for rethrowing.
                            ds = null;
                        }
                        catch (System.Exception e)
                        {
                            ex = e;
                            ds = null;
                        }
                    }

                    if (ds != null)
                    {
                        // if creation succeeded, clear the last exception
                        ex = null;
                        break;
                    }
                }

                // if no data source is created and there is error raised, 
                // get chance to possibly fix it by throwing the exception.
                if (ex != null) throw ex;
            }

            // Returns null when no probe matched and none threw.
            return ds;
        }

        /// <summary>
        /// Search all assemblies to find those types of class that implements IAddDataSource
        /// and add them to the list.
        /// </summary>
        protected void InitAllDsTypes()
        {
            // Rebuilt from scratch on each call, from the assemblies loaded into the AppDomain at
            // that moment.
            _allDsTypes = new List<Type>();

            Type dsType = typeof(IAddDataSource);
            Assembly asmDs = dsType.Assembly;
            AppDomain domain = AppDomain.CurrentDomain;
            Assembly[] asms = domain.GetAssemblies();
            foreach (Assembly asm in asms)
            {
                bool addToSearch = false;
                // Only this interface's own assembly and assemblies that reference it are
                // searched, which keeps unrelated assemblies out of GetTypes.
                if (asm.Equals(asmDs)) // current assembly
                {
                    addToSearch = true;
                }
                else // referenced assemblies
                {
                    AssemblyName[] names = asm.GetReferencedAssemblies();
                    foreach (AssemblyName name in names)
                    {
                        // Compared by simple name only, so any version of the interface assembly
                        // counts as a reference.
                        if (name.Name == asmDs.GetName().Name)
                        {
                            addToSearch = true;
                            break;
                        }
                    }
                }

                if (addToSearch)
                {
                    // GetTypes can throw on an assembly whose dependencies fail to load, and that
                    // would abort the whole scan.
                    foreach (Type type in asm.GetTypes())
                    {
                        // Interfaces and abstract types that implement IAddDataSource are added as
                        // well; they just fail later when a constructor or Create is invoked.
                        if (type.GetInterface(dsType.FullName) != null)
                        {
                            _allDsTypes.Add(type);
                        }
                    }
                }
            }
        }

        private List<Type> _dsTypes;
        private List<Type> _allDsTypes;
    }
}
