// Stand-in for the host: Grasshopper's data trees and branch paths as far as Elytra calls them.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Grasshopper.Kernel.Data;

namespace Grasshopper.Kernel.Data
{
    /// <summary>The address of one branch in a data tree, printed as {0;1}.</summary>
    public class GH_Path
    {
        private readonly int[] indices;

        public GH_Path(params int[] indices) { this.indices = indices; }

        public override bool Equals(object obj) => obj is GH_Path p && p.indices.SequenceEqual(indices);

        public override int GetHashCode() => indices.Aggregate(17, (h, i) => h * 31 + i);

        public override string ToString() => "{" + string.Join(";", indices) + "}";
    }

    /// <summary>A tree read without knowing its item type.</summary>
    public interface IGH_DataTree
    {
        IList<GH_Path> Paths { get; }

        IList Branch(GH_Path path);
    }
}

namespace Grasshopper
{
    /// <summary>Items kept in branches, the branches in the order they were first added.</summary>
    public class DataTree<T> : IGH_DataTree
    {
        private readonly List<GH_Path> paths = new List<GH_Path>();
        private readonly Dictionary<GH_Path, List<T>> branches = new Dictionary<GH_Path, List<T>>();

        public IList<GH_Path> Paths => paths.AsReadOnly();

        public List<T> Branch(GH_Path path) => branches.TryGetValue(path, out var branch) ? branch : null;

        IList IGH_DataTree.Branch(GH_Path path) => Branch(path);

        public void Add(T data, GH_Path path) => EnsurePath(path).Add(data);

        public void AddRange(IEnumerable<T> data, GH_Path path) => EnsurePath(path).AddRange(data);

        public void Clear()
        {
            paths.Clear();
            branches.Clear();
        }

        private List<T> EnsurePath(GH_Path path)
        {
            if (!branches.TryGetValue(path, out var branch))
            {
                branches[path] = branch = new List<T>();
                paths.Add(path);
            }
            return branch;
        }
    }
}
