// Stand-in for the Lagash XACML library (Lagash.Xacml.Core.Policy): only the types, constructors and
// members that PolicyHelper and AdministrativeFunctions use. Each element keeps what it is given;
// PolicyDocumentReadWrite.WriteDocument writes them out as XACML 2.0.
using System.Collections;
using System.Collections.Generic;
using Lagash.Xacml.Core;

namespace Lagash.Xacml.Core.Policy
{
    /// <summary>
    /// The decision an obligation is fulfilled on.
    /// </summary>
    public enum Effect
    {
        Deny,
        Permit
    }

    /// <summary>
    /// A typed literal value.
    /// </summary>
    public class AttributeValueElementReadWrite
    {
        internal readonly string DataType;
        internal readonly string Value;

        public AttributeValueElementReadWrite(string dataType, string value, XacmlVersion schemaVersion)
        {
            DataType = dataType;
            Value = value;
        }
    }

    /// <summary>
    /// Names a request attribute of one category; ElementName is the XML element it is written as.
    /// </summary>
    public abstract class AttributeDesignatorBase
    {
        internal readonly string ElementName;
        internal readonly string DataType;
        internal readonly bool MustBePresent;
        internal readonly string AttributeId;
        internal readonly string Issuer;

        protected AttributeDesignatorBase(string elementName, string dataType, bool mustBePresent, string attributeId, string issuer)
        {
            ElementName = elementName;
            DataType = dataType;
            MustBePresent = mustBePresent;
            AttributeId = attributeId;
            Issuer = issuer;
        }
    }

    public class SubjectAttributeDesignatorElement : AttributeDesignatorBase
    {
        internal readonly string SubjectCategory;

        public SubjectAttributeDesignatorElement(string dataType, bool mustBePresent, string attributeId, string issuer, string subjectCategory, XacmlVersion schemaVersion)
            : base("SubjectAttributeDesignator", dataType, mustBePresent, attributeId, issuer)
        {
            SubjectCategory = subjectCategory;
        }
    }

    public class ResourceAttributeDesignatorElement : AttributeDesignatorBase
    {
        public ResourceAttributeDesignatorElement(string dataType, bool mustBePresent, string attributeId, string issuer, XacmlVersion schemaVersion)
            : base("ResourceAttributeDesignator", dataType, mustBePresent, attributeId, issuer)
        {
        }
    }

    public class ActionAttributeDesignatorElement : AttributeDesignatorBase
    {
        public ActionAttributeDesignatorElement(string dataType, bool mustBePresent, string attributeId, string issuer, XacmlVersion schemaVersion)
            : base("ActionAttributeDesignator", dataType, mustBePresent, attributeId, issuer)
        {
        }
    }

    /// <summary>
    /// Applies the function MatchId to a value and a designated attribute.
    /// </summary>
    public abstract class TargetMatchBaseReadWrite
    {
        internal readonly string ElementName;
        internal readonly string MatchId;
        internal readonly AttributeValueElementReadWrite AttributeValue;
        internal readonly AttributeDesignatorBase AttributeDesignator;

        protected TargetMatchBaseReadWrite(string elementName, string matchId, AttributeValueElementReadWrite attributeValue, AttributeDesignatorBase attributeDesignator)
        {
            ElementName = elementName;
            MatchId = matchId;
            AttributeValue = attributeValue;
            AttributeDesignator = attributeDesignator;
        }
    }

    public class SubjectMatchElementReadWrite : TargetMatchBaseReadWrite
    {
        public SubjectMatchElementReadWrite(string matchId, AttributeValueElementReadWrite attributeValue, SubjectAttributeDesignatorElement attributeDesignator, XacmlVersion schemaVersion)
            : base("SubjectMatch", matchId, attributeValue, attributeDesignator)
        {
        }
    }

    public class ResourceMatchElementReadWrite : TargetMatchBaseReadWrite
    {
        public ResourceMatchElementReadWrite(string matchId, AttributeValueElementReadWrite attributeValue, ResourceAttributeDesignatorElement attributeDesignator, XacmlVersion schemaVersion)
            : base("ResourceMatch", matchId, attributeValue, attributeDesignator)
        {
        }
    }

    public class ActionMatchElementReadWrite : TargetMatchBaseReadWrite
    {
        public ActionMatchElementReadWrite(string matchId, AttributeValueElementReadWrite attributeValue, ActionAttributeDesignatorElement attributeDesignator, XacmlVersion schemaVersion)
            : base("ActionMatch", matchId, attributeValue, attributeDesignator)
        {
        }
    }

    public class TargetMatchReadWriteCollection : List<TargetMatchBaseReadWrite>
    {
    }

    /// <summary>
    /// One Subject, Resource or Action: all its matches must hold.
    /// </summary>
    public abstract class TargetItemBaseReadWrite
    {
        internal readonly string ElementName;
        internal readonly TargetMatchReadWriteCollection Match;

        protected TargetItemBaseReadWrite(string elementName, TargetMatchReadWriteCollection match)
        {
            ElementName = elementName;
            Match = match;
        }
    }

    public class SubjectElementReadWrite : TargetItemBaseReadWrite
    {
        public SubjectElementReadWrite(TargetMatchReadWriteCollection match, XacmlVersion schemaVersion)
            : base("Subject", match)
        {
        }
    }

    public class ResourceElementReadWrite : TargetItemBaseReadWrite
    {
        public ResourceElementReadWrite(TargetMatchReadWriteCollection match, XacmlVersion schemaVersion)
            : base("Resource", match)
        {
        }
    }

    public class ActionElementReadWrite : TargetItemBaseReadWrite
    {
        public ActionElementReadWrite(TargetMatchReadWriteCollection match, XacmlVersion schemaVersion)
            : base("Action", match)
        {
        }
    }

    public class TargetItemReadWriteCollection : List<TargetItemBaseReadWrite>
    {
    }

    /// <summary>
    /// The Subjects, Resources or Actions section of a target: its items are alternatives.
    /// </summary>
    public abstract class TargetItemsBaseReadWrite
    {
        internal readonly string ElementName;
        internal readonly TargetItemReadWriteCollection ItemsList;

        protected TargetItemsBaseReadWrite(string elementName, TargetItemReadWriteCollection items)
        {
            ElementName = elementName;
            ItemsList = items;
        }
    }

    public class SubjectsElementReadWrite : TargetItemsBaseReadWrite
    {
        /// <summary>
        /// anyItem is ignored in this stub: a section is written from its items alone. A section
        /// that should match anything is given as null, which WriteDocument leaves out and which
        /// XACML 2.0 reads as no restriction.
        /// </summary>
        public SubjectsElementReadWrite(bool anyItem, TargetItemReadWriteCollection items, XacmlVersion schemaVersion)
            : base("Subjects", items)
        {
        }
    }

    public class ResourcesElementReadWrite : TargetItemsBaseReadWrite
    {
        public ResourcesElementReadWrite(bool anyItem, TargetItemReadWriteCollection items, XacmlVersion schemaVersion)
            : base("Resources", items)
        {
        }
    }

    public class ActionsElementReadWrite : TargetItemsBaseReadWrite
    {
        public ActionsElementReadWrite(bool anyItem, TargetItemReadWriteCollection items, XacmlVersion schemaVersion)
            : base("Actions", items)
        {
        }
    }

    /// <summary>
    /// A target; a null section places no restriction.
    /// </summary>
    public class TargetElementReadWrite
    {
        internal readonly ResourcesElementReadWrite Resources;
        internal readonly SubjectsElementReadWrite Subjects;
        internal readonly ActionsElementReadWrite Actions;
        internal readonly TargetItemsBaseReadWrite Environments;

        public TargetElementReadWrite(ResourcesElementReadWrite resources, SubjectsElementReadWrite subjects, ActionsElementReadWrite actions, TargetItemsBaseReadWrite environments, XacmlVersion schemaVersion)
        {
            Resources = resources;
            Subjects = subjects;
            Actions = actions;
            Environments = environments;
        }
    }

    public class AttributeAssignmentElementReadWrite
    {
        internal readonly string AttributeId;
        internal readonly string DataType;
        internal readonly string Value;

        public AttributeAssignmentElementReadWrite(string attributeId, string dataType, string value, XacmlVersion schemaVersion)
        {
            AttributeId = attributeId;
            DataType = dataType;
            Value = value;
        }
    }

    public class AttributeAssignmentReadWriteCollection : List<AttributeAssignmentElementReadWrite>
    {
    }

    public class ObligationElementReadWrite
    {
        internal readonly string ObligationId;
        internal readonly Effect FulfillOn;
        internal readonly AttributeAssignmentReadWriteCollection AttributeAssignment;

        public ObligationElementReadWrite(string obligationId, Effect fulfillOn, AttributeAssignmentReadWriteCollection attributeAssignment)
        {
            ObligationId = obligationId;
            FulfillOn = fulfillOn;
            AttributeAssignment = attributeAssignment;
        }
    }

    public class ObligationReadWriteCollection : List<ObligationElementReadWrite>
    {
    }

    /// <summary>
    /// The rules of a policy; the callers only ever pass it empty.
    /// </summary>
    public class RuleReadWriteCollection : CollectionBase
    {
    }

    /// <summary>
    /// A policy: its target, rules and obligations.
    /// </summary>
    public class PolicyElementReadWrite
    {
        public string Id { get; private set; }
        public string Description { get; private set; }
        public TargetElementReadWrite Target { get; private set; }
        public RuleReadWriteCollection Rules { get; private set; }
        public string RuleCombiningAlgorithm { get; private set; }
        public ObligationReadWriteCollection Obligations { get; private set; }
        public string XPathVersion { get; private set; }
        public IList CombinerParameters { get; private set; }
        public IList RuleCombinerParameters { get; private set; }
        public IList VariableDefinitions { get; private set; }
        public XacmlVersion SchemaVersion { get; private set; }

        public PolicyElementReadWrite(string id, string description, TargetElementReadWrite target, RuleReadWriteCollection rules, string ruleCombiningAlgorithm, ObligationReadWriteCollection obligations, string xpathVersion, IList combinerParameters, IList ruleCombinerParameters, IList variableDefinitions, XacmlVersion schemaVersion)
        {
            Id = id;
            Description = description;
            Target = target;
            Rules = rules;
            RuleCombiningAlgorithm = ruleCombiningAlgorithm;
            Obligations = obligations;
            XPathVersion = xpathVersion;
            CombinerParameters = combinerParameters;
            RuleCombinerParameters = ruleCombinerParameters;
            VariableDefinitions = variableDefinitions;
            SchemaVersion = schemaVersion;
        }
    }

    public class PolicyElement : PolicyElementReadWrite
    {
        public PolicyElement(string id, string description, TargetElementReadWrite target, RuleReadWriteCollection rules, string ruleCombiningAlgorithm, ObligationReadWriteCollection obligations, string xpathVersion, IList combinerParameters, IList ruleCombinerParameters, IList variableDefinitions, XacmlVersion schemaVersion)
            : base(id, description, target, rules, ruleCombiningAlgorithm, obligations, xpathVersion, combinerParameters, ruleCombinerParameters, variableDefinitions, schemaVersion)
        {
        }
    }
}
