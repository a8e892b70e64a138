/*
 * Represents one placed occurrence of a referenced object: its current name, its original name,
 * its transformation matrix and the reference relation it belongs to. A rename goes through
 * SetName, which rewrites the brace-wrapped name inside the relation's "CadInstanceNames" info
 * attribute before updating this object. Keeping both in step this way means the relation's name
 * list and this object's name always agree.
 */
using System;
using TELDEVIA.PDM.DataStore.CacheImpl;

namespace TELDEVIA.PDM.DataStore.CacheImpl
{
    internal class PdmInstance : IPdmInstance
    {
        #region Members

        private string _name;
        /// <summary>
        /// Set only by the constructor; SetName never changes it, so it keeps the name the instance
        /// was created with.
        /// </summary>
        private readonly string _originalName;
        private readonly TransformationMatrix _transformationMatrix;
        private readonly IPdmRel _correspondingReferenceRelation;
        #endregion

        #region Methods

        public PdmInstance(string name, string originalName, TransformationMatrix transformationMatrix, IPdmRel correspondingReferenceRelation)
        {
            _name = name;
            _originalName = originalName;
            _transformationMatrix = transformationMatrix;
            _correspondingReferenceRelation = correspondingReferenceRelation;

        }

        /// <summary>
        /// Renaming to the same name returns early and leaves the relation untouched. Otherwise
        /// every "{old}" in the list is replaced, e.g. "{A}{B}" renamed from A to C becomes
        /// "{C}{B}".
        /// </summary>
        public void SetName(string name)
        {
            if (name == _name)
                return;
            Message.Log("PdmInstance.SetName -> replacing '" + _name + "' with '" + name + "'", 1);
            var names = _correspondingReferenceRelation.PwbInfoAttr["CadInstanceNames"];
            var newNames = names.Replace("{" + _name + "}", "{" + name + "}");
            Message.Log(" '" + names + "' -> '" + newNames + "'", 1);
            // An unchanged string means "{old}" was not in the list; the exception is thrown
            // before anything is written, so both the attribute and _name keep their old values.
            if (newNames == names)
                throw new PwbException("PdmInstance.SetName -> replacing '" + _name + "' with '" + name + "':\noriginal instance name not found !");
            _correspondingReferenceRelation.PwbInfoAttr["CadInstanceNames"] = newNames;
            Message.Log("PdmInstance.SetName -> new instance names string:'" + _correspondingReferenceRelation.PwbInfoAttr["CadInstanceNames"] + "'", 1);
            // The field is updated only after the attribute write, so a failed lookup never leaves
            // the name and the list out of step.
            _name = name;
        }

        public string GetName()
        {
            return _name;
        }

        public string GetOriginalName()
        {
            return _originalName;
        }

        public TransformationMatrix GetTrafoMatrix()
        {
            return _transformationMatrix;
        }

        public IPdmRel GetReferenceRelation()
        {
            return _correspondingReferenceRelation;
        }

        #endregion
    }
}
