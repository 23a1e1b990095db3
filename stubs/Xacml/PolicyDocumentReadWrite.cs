// Stand-in for the Lagash XACML library (Lagash.Xacml.Core.Policy): the policy document, and the
// writer of it as XACML 2.0 XML that the notification sender needs.
using System.Collections;
using System.Xml;
using Lagash.Xacml.Core;

namespace Lagash.Xacml.Core.Policy
{
    /// <summary>
    /// A document holding one policy.
    /// </summary>
    public class PolicyDocumentReadWrite
    {
        /// <summary>
        /// Prefix to namespace URI; the entry for "" is the namespace of every element written.
        /// </summary>
        public Hashtable Namespaces { get; set; }
        public bool IsValidDocument { get; set; }
        public PolicyElementReadWrite Policy { get; set; }

        public PolicyDocumentReadWrite(XacmlVersion schemaVersion)
        {
            Namespaces = new Hashtable();
        }

        /// <summary>
        /// Writes the policy as a Policy element: Description, PolicyDefaults, Target (Subjects,
        /// Resources, Actions with their Match elements) and Obligations.
        /// </summary>
        public void WriteDocument(XmlWriter writer)
        {
            string ns = (string)Namespaces[""] ?? "";
            writer.WriteStartElement("Policy", ns);
            foreach (DictionaryEntry entry in Namespaces)
                if ((string)entry.Key != "")
                    writer.WriteAttributeString("xmlns", (string)entry.Key, null, (string)entry.Value);
            writer.WriteAttributeString("PolicyId", Policy.Id);
            writer.WriteAttributeString("RuleCombiningAlgId", Policy.RuleCombiningAlgorithm);
            if (Policy.Description != null)
                writer.WriteElementString("Description", ns, Policy.Description);
            if (Policy.XPathVersion != null)
            {
                writer.WriteStartElement("PolicyDefaults", ns);
                writer.WriteElementString("XPathVersion", ns, Policy.XPathVersion);
                writer.WriteEndElement();
            }
            writer.WriteStartElement("Target", ns);
            if (Policy.Target != null)
            {
                WriteSection(writer, ns, Policy.Target.Subjects);
                WriteSection(writer, ns, Policy.Target.Resources);
                WriteSection(writer, ns, Policy.Target.Actions);
                WriteSection(writer, ns, Policy.Target.Environments);
            }
            writer.WriteEndElement();
            // In this stub the policy's rules, combiner parameters and variable definitions are
            // never written. XACML 2.0 places those elements between Target and Obligations, but
            // only Target and Obligations go out here.
            if (Policy.Obligations != null && Policy.Obligations.Count > 0)
            {
                writer.WriteStartElement("Obligations", ns);
                foreach (ObligationElementReadWrite obligation in Policy.Obligations)
                {
                    writer.WriteStartElement("Obligation", ns);
                    writer.WriteAttributeString("ObligationId", obligation.ObligationId);
                    writer.WriteAttributeString("FulfillOn", obligation.FulfillOn.ToString());
                    foreach (AttributeAssignmentElementReadWrite assignment in obligation.AttributeAssignment)
                    {
                        writer.WriteStartElement("AttributeAssignment", ns);
                        writer.WriteAttributeString("AttributeId", assignment.AttributeId);
                        writer.WriteAttributeString("DataType", assignment.DataType);
                        writer.WriteString(assignment.Value);
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }

        /// <summary>
        /// A null section is left out.
        /// </summary>
        private static void WriteSection(XmlWriter writer, string ns, TargetItemsBaseReadWrite section)
        {
            if (section == null)
                return;
            writer.WriteStartElement(section.ElementName, ns);
            foreach (TargetItemBaseReadWrite item in section.ItemsList)
            {
                writer.WriteStartElement(item.ElementName, ns);
                foreach (TargetMatchBaseReadWrite match in item.Match)
                {
                    writer.WriteStartElement(match.ElementName, ns);
                    writer.WriteAttributeString("MatchId", match.MatchId);
                    writer.WriteStartElement("AttributeValue", ns);
                    writer.WriteAttributeString("DataType", match.AttributeValue.DataType);
                    writer.WriteString(match.AttributeValue.Value);
                    writer.WriteEndElement();
                    AttributeDesignatorBase designator = match.AttributeDesignator;
                    writer.WriteStartElement(designator.ElementName, ns);
                    writer.WriteAttributeString("AttributeId", designator.AttributeId);
                    writer.WriteAttributeString("DataType", designator.DataType);
                    if (!string.IsNullOrEmpty(designator.Issuer))
                        writer.WriteAttributeString("Issuer", designator.Issuer);
                    if (designator.MustBePresent)
                        writer.WriteAttributeString("MustBePresent", "true");
                    SubjectAttributeDesignatorElement subjectDesignator = designator as SubjectAttributeDesignatorElement;
                    if (subjectDesignator != null && !string.IsNullOrEmpty(subjectDesignator.SubjectCategory))
                        writer.WriteAttributeString("SubjectCategory", subjectDesignator.SubjectCategory);
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }
    }
}
