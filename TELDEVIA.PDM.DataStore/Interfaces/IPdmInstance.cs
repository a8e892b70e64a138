/*
 * Declares a named instance that carries a transformation matrix and its reference relation.
 */
namespace TELDEVIA.PDM.DataStore
{
    public interface IPdmInstance
    {
        void SetName(string name);
        string GetName();
        string GetOriginalName();
        TransformationMatrix GetTrafoMatrix();
        IPdmRel GetReferenceRelation();
    }
}
