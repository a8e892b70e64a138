// Stand-in for the Siemens NX host API (namespace NXOpen.Assemblies): the component tree of the in-memory NX session.
// A part's instances are the children of its root component; below them, occurrences mirror the loaded sub-assemblies.
using System.Collections.Generic;
using System.Linq;

namespace NXOpen.Assemblies
{
    public class Component : NXObject
    {
        internal string file;
        internal int id;
        internal Point3d pos;
        internal Matrix3x3 ori = new Matrix3x3 { Xx = 1, Yy = 1, Zz = 1 };
        private readonly Component proto;
        private readonly Component parent;
        private readonly List<Component> occurrences = new List<Component>();

        // root component of a part
        internal Component(BasePart owner) : base(owner) { }

        // instance of a part in an assembly part
        internal Component(BasePart owner, string name, string file, int id, Point3d pos, Matrix3x3 ori) : base(owner, name)
        {
            this.file = file;
            this.id = id;
            this.pos = pos;
            this.ori = ori;
        }

        // occurrence of an instance of a sub-assembly
        private Component(BasePart owner, Component parent, Component proto) : base(owner)
        {
            this.parent = parent;
            this.proto = proto;
        }

        internal Component Data => proto ?? this;
        private bool IsRoot => proto == null && file == null;

        public override string Name => IsRoot ? owner.Leaf : Data.name;
        public string DisplayName => IsRoot ? owner.Leaf : BasePart.LeafOf(Data.file);
        public Component Parent => IsRoot ? null : parent ?? owner.ComponentAssembly.RootComponent;
        public ComponentAssembly DirectOwner => Data.owner.ComponentAssembly;
        public NXObject Prototype => Session.GetSession().Parts.Find(DisplayName);

        public override string JournalIdentifier
        {
            get
            {
                Component[] siblings = Parent?.GetChildren() ?? new[] { this };
                return "COMPONENT " + Name + " " + (siblings.Where(s => s.Name == Name).ToList().IndexOf(this) + 1);
            }
        }

        public Component[] GetChildren()
        {
            if (IsRoot)
                return owner.instances.ToArray();
            Part part = Session.GetSession().Parts.Find(DisplayName);
            if (part == null)
                return new Component[0];
            foreach (Component gone in occurrences.Where(o => !part.instances.Contains(o.proto)).ToList())
            {
                occurrences.Remove(gone);
                gone.Forget();
            }
            foreach (Component instance in part.instances.Where(i => !occurrences.Any(o => o.proto == i)).ToList())
                occurrences.Add(new Component(owner, this, instance));
            return occurrences.ToArray();
        }

        public AttributeInformation[] GetInstanceUserAttributes() => Data.attributes.ToArray();

        public void GetPosition(out Point3d position, out Matrix3x3 orientation)
        {
            position = Data.pos;
            orientation = Data.ori;
        }

        internal override IEnumerable<NXObject> Descendants() => GetChildren().SelectMany(c => new NXObject[] { c }.Concat(c.Descendants()));

        internal void Delete()
        {
            if (proto != null)
            {
                proto.Delete();
                return;
            }
            if (IsRoot || !owner.instances.Remove(this))
                return;
            Forget();
            owner.Modify();
        }

        private void Forget()
        {
            Session.GetSession().Forget(o => o == this);
            occurrences.ForEach(o => o.Forget());
        }
    }

    public class ComponentAssembly : NXObject
    {
        public enum OpenOption { UseLoadOptions }
        public enum OpenComponentStatus { }

        private Component root;

        internal ComponentAssembly(BasePart owner) : base(owner) { }

        public Component RootComponent => owner.instances.Count == 0 ? null : root ??= new Component(owner);

        /// <summary>
        /// referenceSetName and layer are ignored here, whereas NX applies both to the new
        /// component.
        /// </summary>
        public Component AddComponent(BasePart part, string referenceSetName, string componentName, Point3d basePoint, Matrix3x3 orientation, int layer, out PartLoadStatus loadStatus)
        {
            loadStatus = new PartLoadStatus();
            int id = owner.instances.Select(c => c.id).DefaultIfEmpty(0).Max() + 1;
            var component = new Component(owner, componentName, BasePart.FileOf(part.FullPath), id, basePoint, orientation);
            owner.instances.Add(component);
            owner.Modify();
            return component;
        }

        // Moves by the transformation v' = v * rotation + translation (row vectors, as the caller computes it).
        public void MoveComponent(Component component, Vector3d translation, Matrix3x3 rotation)
        {
            Component c = component.Data;
            Matrix3x3 o = c.ori, r = rotation;
            Point3d p = c.pos;
            c.pos = new Point3d
            {
                X = p.X * r.Xx + p.Y * r.Yx + p.Z * r.Zx + translation.X,
                Y = p.X * r.Xy + p.Y * r.Yy + p.Z * r.Zy + translation.Y,
                Z = p.X * r.Xz + p.Y * r.Yz + p.Z * r.Zz + translation.Z
            };
            c.ori = new Matrix3x3
            {
                Xx = o.Xx * r.Xx + o.Xy * r.Yx + o.Xz * r.Zx, Xy = o.Xx * r.Xy + o.Xy * r.Yy + o.Xz * r.Zy, Xz = o.Xx * r.Xz + o.Xy * r.Yz + o.Xz * r.Zz,
                Yx = o.Yx * r.Xx + o.Yy * r.Yx + o.Yz * r.Zx, Yy = o.Yx * r.Xy + o.Yy * r.Yy + o.Yz * r.Zy, Yz = o.Yx * r.Xz + o.Yy * r.Yz + o.Yz * r.Zz,
                Zx = o.Zx * r.Xx + o.Zy * r.Yx + o.Zz * r.Zx, Zy = o.Zx * r.Xy + o.Zy * r.Yy + o.Zz * r.Zy, Zz = o.Zx * r.Xz + o.Zy * r.Yz + o.Zz * r.Zz
            };
            c.owner.Modify();
        }

        /// <summary>
        /// The option is ignored, and openStatus holds only default values, since the enum has no
        /// members in this stub.
        /// </summary>
        public PartLoadStatus OpenComponents(OpenOption option, Component[] components, out OpenComponentStatus[] openStatus)
        {
            var status = new PartLoadStatus();
            foreach (Component c in components.Where(c => c != null && c.Data.file != null))
                Session.GetSession().Parts.Load(BasePart.SiblingPath(c.Data.owner.FullPath, c.Data.file), status);
            openStatus = new OpenComponentStatus[components.Length];
            return status;
        }

        public void RemoveComponent(Component component) => component.Delete();
    }

    public class AssemblyManager
    {
        internal AssemblyManager() { }

        public ReplaceComponentBuilder CreateReplaceComponentBuilder() => new ReplaceComponentBuilder();
    }

    public class SelectComponentList
    {
        internal readonly List<Component> components = new List<Component>();

        internal SelectComponentList() { }

        public bool Add(Component c)
        {
            components.Add(c);
            return true;
        }
    }

    public class ReplaceComponentBuilder : Builder
    {
        public enum ComponentReferenceSet { AsSpecifiedInReplacementPart }

        internal ReplaceComponentBuilder() { }

        public string ComponentName { get; set; }
        public SelectComponentList ComponentsToReplace { get; } = new SelectComponentList();
        public string ReplacementPart { get; set; }

        /// <summary>
        /// Empty in this stub, so the reference set type is never set, whereas in NX it chooses the
        /// reference set the replaced components use.
        /// </summary>
        public void SetComponentReferenceSetType(ComponentReferenceSet type, string referenceSetName) { }
        public void RegisterReplacePartLoadStatus() { }

        // Points the selected components at the replacement part, loading it if needed.
        public override NXObject Commit()
        {
            if (Session.GetSession().Parts.Load(ReplacementPart, new PartLoadStatus()) == null)
            {
                errors.descriptions.Add("Cannot open the replacement part '" + ReplacementPart + "'");
                return null;
            }
            foreach (Component c in ComponentsToReplace.components.Select(c => c.Data))
            {
                c.file = BasePart.FileOf(ReplacementPart);
                c.name = string.IsNullOrEmpty(ComponentName) ? BasePart.LeafOf(ReplacementPart) : ComponentName;
                c.owner.Modify();
            }
            return null;
        }
    }
}
