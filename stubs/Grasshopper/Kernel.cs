// Stand-in for the host: Grasshopper's plug-in and component kernel as far as Elytra and the
// example host call it. Components register their parameters when constructed; the host sets
// input data and calls ComputeData, which runs SolveInstance over the inputs.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Data;

namespace Grasshopper.Kernel
{
    /// <summary>
    /// There is no tree access in this stub; Grasshopper's GH_ParamAccess also has tree.
    /// </summary>
    public enum GH_ParamAccess { item, list }

    /// <summary>
    /// This stub has only two exposure levels, while Grasshopper's GH_Exposure also has others such
    /// as tertiary and hidden.
    /// </summary>
    public enum GH_Exposure { primary, secondary }

    public enum GH_RuntimeMessageLevel { Remark, Warning, Error }

    /// <summary>The plug-in's description, given by the plug-in.</summary>
    public abstract class GH_AssemblyInfo
    {
        public abstract string Name { get; }
        public abstract Bitmap Icon { get; }
        public abstract string Description { get; }
        public abstract Guid Id { get; }
        public abstract string AuthorName { get; }
        public abstract string AuthorContact { get; }
        public abstract string AssemblyVersion { get; }
    }

    /// <summary>One input or output of a component, with the data it holds.</summary>
    public class GH_Param
    {
        public string TypeName { get; internal set; }
        public string Name { get; internal set; }
        public string NickName { get; internal set; }
        public GH_ParamAccess Access { get; internal set; }
        public bool Optional { get; set; }
        /// <summary>An input's registered default until the host sets other data; an output's last result.</summary>
        public DataTree<object> VolatileData { get; } = new DataTree<object>();

        internal IEnumerable<object> AllData() => VolatileData.Paths.SelectMany(p => VolatileData.Branch(p));
    }

    public class GH_ComponentParamServer
    {
        public List<GH_Param> Input { get; } = new List<GH_Param>();
        public List<GH_Param> Output { get; } = new List<GH_Param>();
    }

    public interface IGH_DataAccess
    {
        bool GetData<T>(int index, ref T destination);
        bool GetDataList<T>(int index, List<T> list);
        bool SetData(int paramIndex, object data);
        bool SetDataList(int paramIndex, IEnumerable data);
        bool SetDataTree(int paramIndex, IGH_DataTree tree);
    }

    public abstract class GH_Component
    {
        protected GH_ComponentAttributes m_attributes;
        private readonly List<KeyValuePair<GH_RuntimeMessageLevel, string>> messages = new List<KeyValuePair<GH_RuntimeMessageLevel, string>>();

        protected GH_Component(string name, string nickname, string description, string category, string subCategory)
        {
            Name = name; NickName = nickname; Description = description; Category = category; SubCategory = subCategory;
            RegisterInputParams(new GH_InputParamManager(this));
            RegisterOutputParams(new GH_OutputParamManager(this));
        }

        public string Name { get; }
        public string NickName { get; }
        public string Description { get; }
        public string Category { get; }
        public string SubCategory { get; }
        public GH_ComponentParamServer Params { get; } = new GH_ComponentParamServer();
        public abstract Guid ComponentGuid { get; }
        public virtual GH_Exposure Exposure => GH_Exposure.primary;
        protected abstract Bitmap Icon { get; }
        public Bitmap Icon_24x24 => Icon;
        public GH_ComponentAttributes Attributes => m_attributes;

        protected abstract void RegisterInputParams(GH_InputParamManager pManager);
        protected abstract void RegisterOutputParams(GH_OutputParamManager pManager);
        protected abstract void SolveInstance(IGH_DataAccess DA);

        public virtual void CreateAttributes() => m_attributes = new GH_ComponentAttributes(this);

        /// <summary>The host's solve: clears the outputs and messages, then solves once over the inputs.</summary>
        public void ComputeData()
        {
            messages.Clear();
            Params.Output.ForEach(p => p.VolatileData.Clear());
            // In this stub SolveInstance runs only once over all the data, whereas Grasshopper
            // calls it once per iteration when item-access inputs hold several items, and there
            // GetData gives the current item rather than always the first.
            SolveInstance(new DataAccess(this));
        }

        /// <summary>Records a message; the same text at the same level is kept once.</summary>
        public void AddRuntimeMessage(GH_RuntimeMessageLevel level, string text)
        {
            var message = new KeyValuePair<GH_RuntimeMessageLevel, string>(level, text);
            if (!messages.Contains(message)) messages.Add(message);
        }

        public IList<string> RuntimeMessages(GH_RuntimeMessageLevel level) =>
            messages.Where(m => m.Key == level).Select(m => m.Value).ToList();

        public abstract class GH_ParamManager
        {
            private readonly List<GH_Param> list;

            internal GH_ParamManager(List<GH_Param> list) { this.list = list; }

            public GH_Param this[int index] => list[index];

            protected int Add(string type, string name, string nickname, GH_ParamAccess access, object defaultValue = null)
            {
                var param = new GH_Param { TypeName = type, Name = name, NickName = nickname, Access = access };
                if (defaultValue != null) param.VolatileData.Add(defaultValue, new GH_Path(0));
                list.Add(param);
                return list.Count - 1;
            }

            /// <summary>
            /// The description argument is ignored in this stub, whereas Grasshopper keeps it as
            /// the parameter's Description.
            /// </summary>
            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access) => Add("Number", name, nickname, access);
            public int AddPointParameter(string name, string nickname, string description, GH_ParamAccess access) => Add("Point", name, nickname, access);
        }

        public class GH_InputParamManager : GH_ParamManager
        {
            internal GH_InputParamManager(GH_Component owner) : base(owner.Params.Input) { }

            public int AddSurfaceParameter(string name, string nickname, string description, GH_ParamAccess access) => Add("Surface", name, nickname, access);
            public int AddNumberParameter(string name, string nickname, string description, GH_ParamAccess access, double defaultValue) => Add("Number", name, nickname, access, defaultValue);
            public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access, int defaultValue) => Add("Integer", name, nickname, access, defaultValue);
            public int AddBooleanParameter(string name, string nickname, string description, GH_ParamAccess access, bool defaultValue) => Add("Boolean", name, nickname, access, defaultValue);
            public int AddVectorParameter(string name, string nickname, string description, GH_ParamAccess access, Rhino.Geometry.Vector3d defaultValue) => Add("Vector", name, nickname, access, defaultValue);
        }

        public class GH_OutputParamManager : GH_ParamManager
        {
            internal GH_OutputParamManager(GH_Component owner) : base(owner.Params.Output) { }

            public int AddBrepParameter(string name, string nickname, string description, GH_ParamAccess access) => Add("Brep", name, nickname, access);
            public int AddCurveParameter(string name, string nickname, string description, GH_ParamAccess access) => Add("Curve", name, nickname, access);
            public int AddGeometryParameter(string name, string nickname, string description, GH_ParamAccess access) => Add("Geometry", name, nickname, access);
            public int AddIntegerParameter(string name, string nickname, string description, GH_ParamAccess access) => Add("Integer", name, nickname, access);
            public int AddLineParameter(string name, string nickname, string description, GH_ParamAccess access) => Add("Line", name, nickname, access);
            public int AddMeshParameter(string name, string nickname, string description, GH_ParamAccess access) => Add("Mesh", name, nickname, access);
            public int AddPlaneParameter(string name, string nickname, string description, GH_ParamAccess access) => Add("Plane", name, nickname, access);
            public int AddTextParameter(string name, string nickname, string description, GH_ParamAccess access) => Add("Text", name, nickname, access);
            public int AddVectorParameter(string name, string nickname, string description, GH_ParamAccess access) => Add("Vector", name, nickname, access);
        }

        /// <summary>Reads the inputs and writes the outputs of one solve.</summary>
        private class DataAccess : IGH_DataAccess
        {
            private readonly GH_Component owner;

            internal DataAccess(GH_Component owner) { this.owner = owner; }

            private static bool TryCast<T>(object item, out T value)
            {
                value = default(T);
                if (item is T t) { value = t; return true; }
                if (!(item is IConvertible) || !typeof(IConvertible).IsAssignableFrom(typeof(T))) return false;
                try { value = (T)Convert.ChangeType(item, typeof(T), CultureInfo.InvariantCulture); return true; }
                catch (Exception e) when (e is InvalidCastException || e is FormatException || e is OverflowException) { return false; }
            }

            public bool GetData<T>(int index, ref T destination)
            {
                object first = owner.Params.Input[index].AllData().FirstOrDefault();
                if (!TryCast(first, out T value)) return false;
                destination = value;
                return true;
            }

            public bool GetDataList<T>(int index, List<T> list)
            {
                int before = list.Count;
                foreach (var item in owner.Params.Input[index].AllData())
                    if (TryCast(item, out T value) || (item == null && !typeof(T).IsValueType)) list.Add(value);
                return list.Count > before;
            }

            /// <summary>
            /// In this stub each call replaces the output's whole tree with the one item at path
            /// {0}, whereas in Grasshopper SetData fills the current iteration's path and keeps
            /// what earlier iterations set.
            /// </summary>
            public bool SetData(int paramIndex, object data) => SetDataList(paramIndex, new[] { data });

            public bool SetDataList(int paramIndex, IEnumerable data)
            {
                var tree = owner.Params.Output[paramIndex].VolatileData;
                tree.Clear();
                tree.AddRange(data.Cast<object>(), new GH_Path(0));
                return true;
            }

            public bool SetDataTree(int paramIndex, IGH_DataTree tree)
            {
                var target = owner.Params.Output[paramIndex].VolatileData;
                target.Clear();
                foreach (var path in tree.Paths) target.AddRange(tree.Branch(path).Cast<object>(), path);
                return true;
            }
        }
    }
}
