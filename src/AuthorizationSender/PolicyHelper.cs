/*
 * Builds XACML 2.0 policy object graphs from flat string arrays, using the Lagash.Xacml.Core
 * read-write element types. Attribute strings arrive as alternating id/value pairs and become
 * string-equal match elements. Those matches are grouped into Resource, Subject and Action
 * elements, then into a Target, then into a first-applicable PolicyElement, which
 * CreatePolicyDocument can wrap in a document bound to the 2.0 policy namespace. Obligations are
 * built from the same pair layout and merged into an existing policy by rebuilding it. Every
 * method is static and shares no state, and each one brackets its body with the same IWTrace
 * entry/exit timing calls.
 */
using System;
using System.Collections;
using MinoTia.Tracing;
using Lagash.Xacml.Core;
using Lagash.Xacml.Core.Policy;

namespace MinoTia.Security.Authorization.AuthorizationSender
{
    /// <summary>
    /// Stateless set of static factory methods; callers compose them bottom-up, from matches
    /// through target and policy to document.
    /// </summary>
    internal class PolicyHelper
    {
        #region Policy Document 
        /// <summary>
        /// Maps a XACML version to its policy namespace URN: 1.0 and 1.1 share the 1.0 namespace,
        /// and 2.0 has its own.
        /// </summary>
        public static string GetSchema(XacmlVersion xacmlVersion)
        {
            // The entry timestamp is taken before the trace check so the finally block can pass it
            // to Exit together with the exit time.
            DateTime start = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
                IWTrace.Entry(System.Reflection.MethodBase.GetCurrentMethod(), start);
            try
            {
                //Get schema
                string schema = "";
                // Any version not listed in the switch has no case and leaves schema at its
                // initial value.
                switch (xacmlVersion)
                {
                    case XacmlVersion.Version10:
                    case XacmlVersion.Version11:
                        schema = "urn:oasis:names:tc:xacml:1.0:policy";
                        break;
                    case XacmlVersion.Version20:
                        schema = "urn:oasis:names:tc:xacml:2.0:policy";
                        break;
                }
                return schema;
            }
            finally
            {
                // Because this runs in finally, the exit trace is written whether the body returns
                // or throws.
                if (IWTrace.IsExitEnabled)
                    IWTrace.Exit(System.Reflection.MethodBase.GetCurrentMethod(), DateTime.UtcNow, start);
            }
        }
        #endregion

        #region Create Policy Document
        /// <summary>
        /// Creates a 2.0 policy document with no policy attached. CreatePolicyDocument builds on
        /// it, so namespace or version changes here affect both methods.
        /// </summary>
        public static PolicyDocumentReadWrite CreateEmptyPolicyDocument()
        {
            DateTime start = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
                IWTrace.Entry(System.Reflection.MethodBase.GetCurrentMethod(), start);
            try
            {
                PolicyDocumentReadWrite policyDoc = new PolicyDocumentReadWrite(XacmlVersion.Version20);
                Hashtable namespaceList = new Hashtable();
                // The empty key sets the default XML namespace, here the 2.0 policy URN taken from
                // GetSchema, so unprefixed elements resolve to the XACML 2.0 policy schema.
                namespaceList.Add("", PolicyHelper.GetSchema(XacmlVersion.Version20));
                policyDoc.Namespaces = namespaceList;
                // The document is marked valid by assignment; no validation of content is
                // performed here.
                policyDoc.IsValidDocument = true;
                return policyDoc;
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                    IWTrace.Exit(System.Reflection.MethodBase.GetCurrentMethod(), DateTime.UtcNow, start);
            }
        }

        /// <summary>
        /// Wraps a finished policy element in a fresh empty document; the element is assigned
        /// as-is, not copied by this method.
        /// </summary>
        public static PolicyDocumentReadWrite CreatePolicyDocument(PolicyElementReadWrite policyElement)
        {
            DateTime start = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
                IWTrace.Entry(System.Reflection.MethodBase.GetCurrentMethod(), start);
            try
            {
                PolicyDocumentReadWrite policyDoc = CreateEmptyPolicyDocument();
                policyDoc.Policy = policyElement;
                return policyDoc;
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                    IWTrace.Exit(System.Reflection.MethodBase.GetCurrentMethod(), DateTime.UtcNow, start);
            }
        }
        #endregion

        #region Target Creation

        #region Create Resource
        /// <summary>
        /// Builds one Resource element whose matches are read from attributes as consecutive pairs:
        /// attributes[i] is the attribute id and attributes[i + 1] the value. For example,
        /// ("res-id", "doc1", "owner", "ann") yields two matches. The array needs an even length,
        /// because an odd length makes the last attributes[i + 1] read past the end and throw
        /// IndexOutOfRangeException. An empty array yields a Resource with no matches.
        /// </summary>
        public static ResourceElementReadWrite CreateResource(params string[] attributes)
        {
            DateTime start = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
                IWTrace.Entry(System.Reflection.MethodBase.GetCurrentMethod(), start);
            try
            {
                TargetMatchReadWriteCollection resourceMatches = new TargetMatchReadWriteCollection();
                // Steps by two so each pass consumes one id/value pair.
                for (int i = 0; i < attributes.Length; i += 2)
                {
                    // The designator uses the XML Schema string type and passes false as its
                    // second argument, with the pair's first string as attribute id and an empty
                    // string for the next argument.
                    ResourceAttributeDesignatorElement resAttrDes = new ResourceAttributeDesignatorElement("http://www.w3.org/2001/XMLSchema#string", false, attributes[i], "", XacmlVersion.Version20);
                    AttributeValueElementReadWrite attrVal = new AttributeValueElementReadWrite("http://www.w3.org/2001/XMLSchema#string", attributes[i + 1], XacmlVersion.Version20);
                    // Every match compares with the XACML string-equal function, so values must
                    // match exactly, including case. Under XACML, all matches inside one Resource
                    // must hold together.
                    resourceMatches.Add(new ResourceMatchElementReadWrite("urn:oasis:names:tc:xacml:1.0:function:string-equal", attrVal, resAttrDes, XacmlVersion.Version20));
                }
                ResourceElementReadWrite resource = new ResourceElementReadWrite(resourceMatches, XacmlVersion.Version20);
                return resource;
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                    IWTrace.Exit(System.Reflection.MethodBase.GetCurrentMethod(), DateTime.UtcNow, start);
            }
        }

        /// <summary>
        /// Groups already-built Resource elements into one Resources element in argument order;
        /// under XACML, any one of them matching is enough.
        /// </summary>
        public static ResourcesElementReadWrite CreateResources(params ResourceElementReadWrite[] resources)
        {
            DateTime start = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
                IWTrace.Entry(System.Reflection.MethodBase.GetCurrentMethod(), start);
            try
            {
                TargetItemReadWriteCollection resourcesCollection = new TargetItemReadWriteCollection();
                foreach (ResourceElementReadWrite resource in resources)
                    resourcesCollection.Add(resource);
                // The leading false is passed the same way for every Resources, Subjects and
                // Actions group built in this class.
                ResourcesElementReadWrite resourcesElem = new ResourcesElementReadWrite(false, resourcesCollection, XacmlVersion.Version20);
                return resourcesElem;
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                    IWTrace.Exit(System.Reflection.MethodBase.GetCurrentMethod(), DateTime.UtcNow, start);
            }
        }

        /// <summary>
        /// Splits a flat attribute array into fixed-size chunks and builds one Resource per chunk
        /// with CreateResource. For example, attributesPerResource 2 with ("id", "a", "id", "b")
        /// gives two Resources of one match each, and 4 with eight strings gives two Resources of
        /// two matches each. attributesPerResource must be a positive even number that divides
        /// attributes.Length. Otherwise the copy loop reads past the array and throws, or
        /// CreateResource gets an odd pair count, or with zero the loop never advances.
        /// </summary>
        public static ResourcesElementReadWrite CreateResources(int attributesPerResource, params string[] attributes)
        {
            DateTime start = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
                IWTrace.Entry(System.Reflection.MethodBase.GetCurrentMethod(), start);
            try
            {
                TargetItemReadWriteCollection resourcesCollection = new TargetItemReadWriteCollection();
                for (int i = 0; i < attributes.Length; i += attributesPerResource)
                {
                    // A new buffer per chunk is needed because CreateResource takes a params
                    // array. Reusing one buffer would hand every call the same array.
                    string[] resAttrs = new string[attributesPerResource];
                    for (int j = i; (j - i < attributesPerResource); j++)
                        resAttrs[j - i] = attributes[j];
                    // The chunk is passed as the whole params array, so CreateResource sees
                    // exactly attributesPerResource strings.
                    resourcesCollection.Add(CreateResource(resAttrs));
                }
                ResourcesElementReadWrite resourcesElem = new ResourcesElementReadWrite(false, resourcesCollection, XacmlVersion.Version20);
                return resourcesElem;
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                    IWTrace.Exit(System.Reflection.MethodBase.GetCurrentMethod(), DateTime.UtcNow, start);
            }
        }
        #endregion

        #region Create Subject
        /// <summary>
        /// Builds one Subject element in the same pair layout as CreateResource: even indexes are
        /// attribute ids, odd indexes are string values, and an odd length throws on the last pair.
        /// </summary>
        public static SubjectElementReadWrite CreateSubject(params string[] attributes)
        {
            DateTime start = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
                IWTrace.Entry(System.Reflection.MethodBase.GetCurrentMethod(), start);
            try
            {
                TargetMatchReadWriteCollection subjectMatches = new TargetMatchReadWriteCollection();
                // Advances by two to consume one id/value pair per match.
                for (int i = 0; i < attributes.Length; i += 2)
                {
                    // The subject designator takes one more string argument than the resource and
                    // action designators, and both of those strings are passed empty here.
                    SubjectAttributeDesignatorElement subAttrDes = new SubjectAttributeDesignatorElement("http://www.w3.org/2001/XMLSchema#string", false, attributes[i], "", "", XacmlVersion.Version20);
                    AttributeValueElementReadWrite attrVal = new AttributeValueElementReadWrite("http://www.w3.org/2001/XMLSchema#string", attributes[i + 1], XacmlVersion.Version20);
                    subjectMatches.Add(new SubjectMatchElementReadWrite("urn:oasis:names:tc:xacml:1.0:function:string-equal", attrVal, subAttrDes, XacmlVersion.Version20));
                }
                SubjectElementReadWrite subject = new SubjectElementReadWrite(subjectMatches, XacmlVersion.Version20);
                return subject;
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                    IWTrace.Exit(System.Reflection.MethodBase.GetCurrentMethod(), DateTime.UtcNow, start);
            }
        }

        /// <summary>
        /// Groups prebuilt Subject elements in argument order into one Subjects element, with the
        /// same false flag used for resources and actions.
        /// </summary>
        public static SubjectsElementReadWrite CreateSubjects(params SubjectElementReadWrite[] subjects)
        {
            DateTime start = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
                IWTrace.Entry(System.Reflection.MethodBase.GetCurrentMethod(), start);
            try
            {
                TargetItemReadWriteCollection subjectsCollection = new TargetItemReadWriteCollection();
                foreach (SubjectElementReadWrite subject in subjects)
                    subjectsCollection.Add(subject);
                SubjectsElementReadWrite subjectsElem = new SubjectsElementReadWrite(false, subjectsCollection, XacmlVersion.Version20);
                return subjectsElem;
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                    IWTrace.Exit(System.Reflection.MethodBase.GetCurrentMethod(), DateTime.UtcNow, start);
            }
        }

        /// <summary>
        /// Chunks a flat array into Subjects exactly as CreateResources does for resources.
        /// attributesPerSubject must be a positive even divisor of attributes.Length, or the copy
        /// throws or the loop never advances.
        /// </summary>
        public static SubjectsElementReadWrite CreateSubjects(int attributesPerSubject, params string[] attributes)
        {
            DateTime start = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
                IWTrace.Entry(System.Reflection.MethodBase.GetCurrentMethod(), start);
            try
            {
                TargetItemReadWriteCollection subjectsCollection = new TargetItemReadWriteCollection();
                // Each pass copies attributesPerSubject strings starting at i into a fresh buffer
                // for one Subject.
                for (int i = 0; i < attributes.Length; i += attributesPerSubject)
                {
                    string[] subAttrs = new string[attributesPerSubject];
                    for (int j = i; (j - i < attributesPerSubject); j++)
                        subAttrs[j - i] = attributes[j];
                    subjectsCollection.Add(CreateSubject(subAttrs));
                }
                SubjectsElementReadWrite subjectsElem = new SubjectsElementReadWrite(false, subjectsCollection, XacmlVersion.Version20);
                return subjectsElem;
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                    IWTrace.Exit(System.Reflection.MethodBase.GetCurrentMethod(), DateTime.UtcNow, start);
            }
        }
        #endregion

        #region Create Action
        /// <summary>
        /// Builds one Action element from id/value pairs, with the same even-length rule and
        /// string-equal matching as CreateResource and CreateSubject.
        /// </summary>
        public static ActionElementReadWrite CreateAction(params string[] attributes)
        {
            DateTime start = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
                IWTrace.Entry(System.Reflection.MethodBase.GetCurrentMethod(), start);
            try
            {
                TargetMatchReadWriteCollection actionMatches = new TargetMatchReadWriteCollection();
                // Moves two positions per match: attributes[i] is the action attribute id and
                // attributes[i + 1] its required value.
                for (int i = 0; i < attributes.Length; i += 2)
                {
                    ActionAttributeDesignatorElement actAttrDes = new ActionAttributeDesignatorElement("http://www.w3.org/2001/XMLSchema#string", false, attributes[i], "", XacmlVersion.Version20);
                    AttributeValueElementReadWrite attrVal = new AttributeValueElementReadWrite("http://www.w3.org/2001/XMLSchema#string", attributes[i + 1], XacmlVersion.Version20);
                    actionMatches.Add(new ActionMatchElementReadWrite("urn:oasis:names:tc:xacml:1.0:function:string-equal", attrVal, actAttrDes, XacmlVersion.Version20));
                }
                ActionElementReadWrite action = new ActionElementReadWrite(actionMatches, XacmlVersion.Version20);
                return action;
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                    IWTrace.Exit(System.Reflection.MethodBase.GetCurrentMethod(), DateTime.UtcNow, start);
            }
        }

        /// <summary>
        /// Collects prebuilt Action elements into one Actions element, keeping argument order.
        /// </summary>
        public static ActionsElementReadWrite CreateActions(params ActionElementReadWrite[] actions)
        {
            DateTime start = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
                IWTrace.Entry(System.Reflection.MethodBase.GetCurrentMethod(), start);
            try
            {
                TargetItemReadWriteCollection actionsCollection = new TargetItemReadWriteCollection();
                foreach (ActionElementReadWrite action in actions)
                    actionsCollection.Add(action);
                ActionsElementReadWrite actionsElem = new ActionsElementReadWrite(false, actionsCollection, XacmlVersion.Version20);
                return actionsElem;
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                    IWTrace.Exit(System.Reflection.MethodBase.GetCurrentMethod(), DateTime.UtcNow, start);
            }
        }

        /// <summary>
        /// Chunks a flat array into Actions the same way as the resource and subject versions.
        /// attributesPerAction must be positive, even and divide attributes.Length.
        /// </summary>
        public static ActionsElementReadWrite CreateActions(int attributesPerAction, params string[] attributes)
        {
            DateTime start = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
                IWTrace.Entry(System.Reflection.MethodBase.GetCurrentMethod(), start);
            try
            {
                TargetItemReadWriteCollection actionsCollection = new TargetItemReadWriteCollection();
                // For example, attributesPerAction 2 with ("act", "read", "act", "write") produces
                // two Actions, and a request matching either one satisfies the Actions group.
                for (int i = 0; i < attributes.Length; i += attributesPerAction)
                {
                    string[] actAttrs = new string[attributesPerAction];
                    for (int j = i; (j - i < attributesPerAction); j++)
                        actAttrs[j - i] = attributes[j];
                    actionsCollection.Add(CreateAction(actAttrs));
                }
                ActionsElementReadWrite actionsElem = new ActionsElementReadWrite(false, actionsCollection, XacmlVersion.Version20);
                return actionsElem;
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                    IWTrace.Exit(System.Reflection.MethodBase.GetCurrentMethod(), DateTime.UtcNow, start);
            }
        }
        #endregion

        #endregion

        #region Create Obligations
        /// <summary>
        /// Builds one obligation carrying the given id and effect, plus an attribute assignment for
        /// each id/value pair in attributes. An empty array yields an obligation with no
        /// assignments, and an odd length throws on the last pair.
        /// </summary>
        public static ObligationElementReadWrite CreateObligation(string obligationId, Effect effect, params string[] attributes)
        {
            DateTime start = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
                IWTrace.Entry(System.Reflection.MethodBase.GetCurrentMethod(), start);
            try
            {
                AttributeAssignmentReadWriteCollection oblAttrColl = new AttributeAssignmentReadWriteCollection();
                // Steps two at a time: the even entry becomes the assignment's attribute id and
                // the odd entry its string value.
                for (int i = 0; i < attributes.Length; i += 2)
                {
                    AttributeAssignmentElementReadWrite attrAssign = new AttributeAssignmentElementReadWrite(attributes[i], "http://www.w3.org/2001/XMLSchema#string", attributes[i + 1], XacmlVersion.Version20);
                    oblAttrColl.Add(attrAssign);
                }
                // Unlike the other elements built here, this constructor takes no XacmlVersion
                // argument.
                ObligationElementReadWrite obligation = new ObligationElementReadWrite(obligationId, effect, oblAttrColl);
                return obligation;
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                    IWTrace.Exit(System.Reflection.MethodBase.GetCurrentMethod(), DateTime.UtcNow, start);
            }
        }

        /// <summary>
        /// Creates one obligation per chunk of attributesPerObligation strings, all sharing
        /// obligationId and effect. For example, 2 with ("k", "v1", "k", "v2") gives two
        /// obligations, each with one assignment. attributesPerObligation must be a positive even
        /// divisor of attributes.Length.
        /// </summary>
        public static ObligationReadWriteCollection CreateObligations(string obligationId, Effect effect, int attributesPerObligation, params string[] attributes)
        {
            DateTime start = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
                IWTrace.Entry(System.Reflection.MethodBase.GetCurrentMethod(), start);
            try
            {
                ObligationReadWriteCollection obligations = new ObligationReadWriteCollection();
                for (int i = 0; i < attributes.Length; i += attributesPerObligation)
                {
                    string[] oblAttrs = new string[attributesPerObligation];
                    for (int j = i; (j - i < attributesPerObligation); j++)
                        oblAttrs[j - i] = attributes[j];
                    // Collection order follows chunk order in the input array.
                    obligations.Add(CreateObligation(obligationId, effect, oblAttrs));
                }
                return obligations;
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                    IWTrace.Exit(System.Reflection.MethodBase.GetCurrentMethod(), DateTime.UtcNow, start);
            }
        }
        /// <summary>
        /// Returns a new PolicyElement carrying polElem's existing obligations followed by the
        /// given ones; polElem's own obligation collection is not changed. Callers must use the
        /// returned element, since the merge is not visible through polElem. Duplicate obligations
        /// are not filtered out.
        /// </summary>
        public static PolicyElement AddObligations(PolicyElementReadWrite polElem, ObligationReadWriteCollection obligations)
        {
            DateTime start = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
                IWTrace.Entry(System.Reflection.MethodBase.GetCurrentMethod(), start);
            try
            {
                // A fresh collection is filled so the merged list does not modify
                // polElem.Obligations.
                ObligationReadWriteCollection oblColl = new ObligationReadWriteCollection();
                foreach (ObligationElementReadWrite obligation in polElem.Obligations)
                {
                    oblColl.Add(obligation);
                }
                // New obligations are appended after the existing ones, keeping both groups in
                // their original order.
                foreach (ObligationElementReadWrite obligation in obligations)
                {
                    oblColl.Add(obligation);
                }
                // Every other property is copied from polElem, except that an empty rule
                // collection is passed as null instead of as the empty collection.
                PolicyElement policyElem = new PolicyElement(polElem.Id, polElem.Description, polElem.Target, polElem.Rules.Count > 0 ? polElem.Rules : null, polElem.RuleCombiningAlgorithm, oblColl, polElem.XPathVersion, polElem.CombinerParameters, polElem.RuleCombinerParameters, polElem.VariableDefinitions, polElem.SchemaVersion);
                return policyElem;
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                    IWTrace.Exit(System.Reflection.MethodBase.GetCurrentMethod(), DateTime.UtcNow, start);
            }
        }
        #endregion

        #region Policy Manipulation

        #region Create Target
        /// <summary>
        /// Combines the three optional groups into one Target, with the fourth constructor argument
        /// passed as null. The CreatePolicy* helpers pass null for whichever groups they do not
        /// build.
        /// </summary>
        public static TargetElementReadWrite CreateTarget(ResourcesElementReadWrite resources, SubjectsElementReadWrite subjects, ActionsElementReadWrite actions)
        {
            DateTime start = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
                IWTrace.Entry(System.Reflection.MethodBase.GetCurrentMethod(), start);
            try
            {
                TargetElementReadWrite target = new TargetElementReadWrite(resources, subjects, actions, null, XacmlVersion.Version20);
                return target;
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                    IWTrace.Exit(System.Reflection.MethodBase.GetCurrentMethod(), DateTime.UtcNow, start);
            }
        }
        #endregion

        #region Create Policy Elements
        /// <summary>
        /// Shortcut for a policy with no target and no rules, delegating to the four-argument
        /// overload with both passed as null.
        /// </summary>
        public static PolicyElementReadWrite CreatePolicy(string policyId, string description)
        {
            DateTime start = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
                IWTrace.Entry(System.Reflection.MethodBase.GetCurrentMethod(), start);
            try
            {
                return CreatePolicy(policyId, description, null, null);
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                    IWTrace.Exit(System.Reflection.MethodBase.GetCurrentMethod(), DateTime.UtcNow, start);
            }
        }

        /// <summary>
        /// Builds a 2.0 PolicyElement that uses the first-applicable rule-combining algorithm, the
        /// XPath 1.0 recommendation URI and an empty obligation collection. The target is passed
        /// through unchanged and may be null.
        /// </summary>
        public static PolicyElementReadWrite CreatePolicy(string policyId, string description, TargetElementReadWrite target, RuleReadWriteCollection ruleCollection)
        {
            DateTime start = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
                IWTrace.Entry(System.Reflection.MethodBase.GetCurrentMethod(), start);
            try
            {
                // A null ruleCollection is replaced by an empty one, so the policy always gets a
                // rule collection object. Obligations can be added later through AddObligations.
                PolicyElement policy = new PolicyElement(policyId,
                    description,
                    target,
                    ruleCollection == null ? new RuleReadWriteCollection() : ruleCollection,
                    "urn:oasis:names:tc:xacml:1.0:rule-combining-algorithm:first-applicable",
                    new ObligationReadWriteCollection(),
                    "http://www.w3.org/TR/1999/Rec-xpath-19991116",
                    null,
                    null,
                    null,
                    XacmlVersion.Version20);
                return policy;
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                    IWTrace.Exit(System.Reflection.MethodBase.GetCurrentMethod(), DateTime.UtcNow, start);
            }
        }

        /// <summary>
        /// Builds a policy whose target holds only resources, chunked from resourceAttributes by
        /// attributesPerResource, with no description or rules.
        /// </summary>
        public static PolicyElementReadWrite CreatePolicyResource(string policyId, int attributesPerResource, params string[] resourceAttributes)
        {
            DateTime start = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
                IWTrace.Entry(System.Reflection.MethodBase.GetCurrentMethod(), start);
            try
            {
                // Subjects and actions are passed as null so only the resource group is set on the
                // target.
                TargetElementReadWrite target = PolicyHelper.CreateTarget(PolicyHelper.CreateResources(attributesPerResource, resourceAttributes), null, null);
                return PolicyHelper.CreatePolicy(policyId, null, target, null);
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                    IWTrace.Exit(System.Reflection.MethodBase.GetCurrentMethod(), DateTime.UtcNow, start);
            }
        }

        /// <summary>
        /// Builds a policy whose target holds only subjects, chunked from subjectAttributes by
        /// attributesPerSubject. The description and rules are left empty.
        /// </summary>
        public static PolicyElementReadWrite CreatePolicySubject(string policyId, int attributesPerSubject, params string[] subjectAttributes)
        {
            DateTime start = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
                IWTrace.Entry(System.Reflection.MethodBase.GetCurrentMethod(), start);
            try
            {
                // Only the subjects slot is filled; resources and actions stay null.
                TargetElementReadWrite target = PolicyHelper.CreateTarget(null, PolicyHelper.CreateSubjects(attributesPerSubject, subjectAttributes), null);
                return PolicyHelper.CreatePolicy(policyId, null, target, null);
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                    IWTrace.Exit(System.Reflection.MethodBase.GetCurrentMethod(), DateTime.UtcNow, start);
            }
        }

        /// <summary>
        /// Builds a policy whose target holds only actions, chunked from actionAttributes by
        /// attributesPerAction, with no description or rules.
        /// </summary>
        public static PolicyElementReadWrite CreatePolicyAction(string policyId, int attributesPerAction, params string[] actionAttributes)
        {
            DateTime start = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
                IWTrace.Entry(System.Reflection.MethodBase.GetCurrentMethod(), start);
            try
            {
                TargetElementReadWrite target = PolicyHelper.CreateTarget(null, null, PolicyHelper.CreateActions(attributesPerAction, actionAttributes));
                return PolicyHelper.CreatePolicy(policyId, null, target, null);
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                    IWTrace.Exit(System.Reflection.MethodBase.GetCurrentMethod(), DateTime.UtcNow, start);
            }
        }

        /// <summary>
        /// Builds a policy whose target has all three groups, each chunked from its own array and
        /// count. These take plain arrays rather than params, and each array must meet the chunking
        /// rule of its Create* method or the call throws.
        /// </summary>
        public static PolicyElementReadWrite CreatePolicyResSubAct(string policyId,
            int attributesPerResource, string[] resourceAttributes,
            int attributesPerSubject, string[] subjectAttributes,
            int attributesPerAction, string[] actionAttributes)
        {
            DateTime start = DateTime.UtcNow;
            if (IWTrace.IsEntryEnabled)
                IWTrace.Entry(System.Reflection.MethodBase.GetCurrentMethod(), start);
            try
            {
                // The groups are built in order resources, subjects, actions, so an exception from
                // a bad array stops the call before the later groups are built.
                TargetElementReadWrite target = PolicyHelper.CreateTarget(PolicyHelper.CreateResources(attributesPerResource, resourceAttributes), PolicyHelper.CreateSubjects(attributesPerSubject, subjectAttributes), PolicyHelper.CreateActions(attributesPerAction, actionAttributes));
                return PolicyHelper.CreatePolicy(policyId, null, target, null);
            }
            finally
            {
                if (IWTrace.IsExitEnabled)
                    IWTrace.Exit(System.Reflection.MethodBase.GetCurrentMethod(), DateTime.UtcNow, start);
            }
        }

        #endregion

        #endregion
    }
}
