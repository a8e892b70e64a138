// Stand-in for the Siemens NX host API (namespaces NXOpen.UF, NXOpen.Utilities, NXOpen.PartFamily, NXOpen.Facet):
// the user-function calls the connector makes, answered from the in-memory NX session. It holds no part families.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace NXOpen.UF
{
    public class UFSession
    {
        private static readonly UFSession theUFSession = new UFSession();

        private UFSession() { }

        public static UFSession GetUFSession() => theUFSession;

        public UFModl Modl { get; } = new UFModl();
        public UFPart Part { get; } = new UFPart();
        public UFUi Ui { get; } = new UFUi();
        public UFUf UF { get; } = new UFUf();
        public UFAbort Abort { get; } = new UFAbort();
        public UFTag Tag { get; } = new UFTag();
    }

    public class UFModl
    {
        internal UFModl() { }

        // Bodies of this session carry no geometry: their box is empty.
        public void AskBoundingBox(NXOpen.Tag obj, double[] boundingBox)
        {
            Session.GetSession().Get(obj);
            System.Array.Clear(boundingBox, 0, 6);
        }
    }

    public class UFPart
    {
        internal UFPart() { }

        // The session holds no part families.
        public void IsFamilyTemplate(NXOpen.Tag part, out bool isTemplate)
        {
            Session.GetSession().Get(part);
            isTemplate = false;
        }

        public void IsFamilyInstance(NXOpen.Tag part, out bool isInstance)
        {
            Session.GetSession().Get(part);
            isInstance = false;
        }

        public void AskTemplateFilename(NXOpen.Tag part, out string templateName)
        {
            Session.GetSession().Get(part);
            templateName = "";
        }
    }

    public class UFUi
    {
        internal string prompt;

        internal UFUi() { }

        /// <summary>
        /// The prompt is only stored in this stub, while NX shows it to the user in the cue line of
        /// its window.
        /// </summary>
        public void SetPrompt(string prompt) => this.prompt = prompt;
    }

    public class UFUf
    {
        internal UFUf() { }

        public void AskApplicationModule(out int moduleId) => moduleId = Session.GetSession().applicationModule;
    }

    public class UFAbort
    {
        internal bool disabled;

        internal UFAbort() { }

        /// <summary>
        /// This stub only records the call in a flag, while NX itself stops the user from aborting
        /// the running program.
        /// </summary>
        public void DisableAbort() => disabled = true;
    }

    public class UFTag
    {
        internal UFTag() { }

        // handle = file data | sub-file id (the component's persistent instance id) | version
        public void AskHandleFromTag(NXOpen.Tag tag, out string handle)
        {
            NXObject o = (NXObject)Session.GetSession().Get(tag);
            Assemblies.Component c = (o as Assemblies.Component)?.Data;
            handle = (c?.owner ?? o.owner).FullPath + "|" + (c?.id ?? 0) + "|0";
        }

        public void DecomposeHandle(string handle, out string fileData, out uint subFileId, out uint version)
        {
            string[] parts = handle.Split('|');
            fileData = string.Join("|", parts.Take(parts.Length - 2));
            subFileId = uint.Parse(parts[parts.Length - 2]);
            version = uint.Parse(parts[parts.Length - 1]);
        }
    }
}

namespace NXOpen.Utilities
{
    public static class NXObjectManager
    {
        public static TaggedObject Get(Tag tag) => Session.GetSession().Get(tag);
    }
}

namespace NXOpen.PartFamily
{
    public class PartFamilyManager
    {
        internal PartFamilyManager() { }

        public int GetMemberCount() => 0;
    }

    public class TemplateManager
    {
        internal TemplateManager() { }

        public Template GetPartFamilyTemplate() => null;
        public Row EstablishFamilyInstance(string member) => throw new NXException("The part is not a part family template: no member '" + member + "'");
        public InstanceDefinition GetInstanceDefinition(string member) => throw new NXException("The part is not a part family template: no member '" + member + "'");
        public void Dispose() { }
    }

    public class Template
    {
        internal readonly List<string> members = new List<string>();

        internal Template() { }

        public void GetMembers(out string[] members) => members = this.members.ToArray();
    }

    public class Row
    {
        internal Row() { }
    }

    public class InstanceDefinition
    {
        internal InstanceDefinition() { }

        public void Dispose() { }
    }
}

namespace NXOpen.Facet
{
    public class FacetedBody : NXObject
    {
        internal FacetedBody(BasePart owner) : base(owner) { }
    }

    public class FacetedBodyCollection : IEnumerable
    {
        internal readonly List<FacetedBody> bodies = new List<FacetedBody>();

        internal FacetedBodyCollection() { }

        public IEnumerator GetEnumerator() => new ObjectEnumerator(bodies.ToList());
    }
}
