/*
 * Attaches handlers to an XmlSerializer that log, at error level, each attribute, element or node
 * it cannot map, with its line, position and the object being filled. The handlers only log, so
 * deserialization goes on and the unknown content is skipped.
 */
using System.Xml.Serialization;

namespace Brimerel.Distribution.Helper
{
    internal static class XmlSerializerEvents
    {
        #region Methods

        internal static void InjectEvents(XmlSerializer xmlSerializer)
        {
            // Each call adds the three handlers again, so calling it twice on one serializer logs
            // every unknown item twice.
            if (null == xmlSerializer) { throw new System.ArgumentNullException("xmlSerializer"); }

            xmlSerializer.UnknownAttribute += OnUnknownAttribute;
            xmlSerializer.UnknownElement += OnUnknownElement;
            xmlSerializer.UnknownNode += OnUnknownNode;
        }

        private static void OnUnknownAttribute(object sender, XmlAttributeEventArgs args)
        {
            // ExpectedAttributes lists the attribute names the serializer would accept at that
            // point.
            Logger.Log(LogLevel.Error, "{0}, {1}: Unknown attribute: {2}, Object: {3}, Expected one of: {4}", args.LineNumber, args.LinePosition,
                args.Attr, args.ObjectBeingDeserialized, args.ExpectedAttributes);
        }

        private static void OnUnknownElement(object sender, XmlElementEventArgs args)
        {
            // ExpectedElements lists the element names the serializer would accept at that point.
            Logger.Log(LogLevel.Error, "{0}, {1}: Unknown element: {2}, Object: {3}, Expected one of: {4}", args.LineNumber, args.LinePosition,
                args.Element, args.ObjectBeingDeserialized, args.ExpectedElements);
        }

        private static void OnUnknownNode(object sender, XmlNodeEventArgs args)
        {
            Logger.Log(LogLevel.Error, "{0}, {1}: Unknown node: {2}, Object: {3}, Node text: {4}", args.LineNumber, args.LinePosition,
                args.Name, args.ObjectBeingDeserialized, args.Text);
        }

        #endregion
    }
}
