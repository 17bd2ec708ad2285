/*
 * Turns SOAP message text into a tree of SoapElement nodes with a hand-written scanner and checks
 * that the root is a SOAP 1.2 envelope. parseMessage resets the isRootElement flag, lets
 * DecodeMessage normalize whitespace and walk the text tag by tag, and then lets ValidateVersion
 * look for the envelope namespace among the root's attributes. DecodeMessage relies on
 * ExtractBeginTag, SplitNSFromMessage, ExtractAttributes and ExtractElementValue to fill each
 * node. The first element read fills the caller's SoapElement in place, and each later element is
 * created and added as a child of the element currently open. SoapElement keeps its children and
 * attributes in lists and finds them by local name, with an optional prefix filter.
 */
using Crestron.SimplSharp;
using System;
using System.Collections.Generic;
using System.Linq;


namespace SoapModule
{
    public class SoapParser
    {
        /// <summary>
        /// Local names only: the scanner stores a prefix such as soap separately in NamespaceName,
        /// so Envelope matches soap:Envelope and a bare Envelope alike.
        /// </summary>
        private const string EnvelopeTag = "Envelope";
        private const string HeaderTag = "Header";
        private const string BodyTag = "Body";
        private const string FaultTag = "Fault";

        /// <summary>
        /// Tells DecodeMessage that the next start tag is the message root, to be written into the
        /// caller's element rather than added as a child. parseMessage sets it back to true before
        /// each decode, so one parser can be used for several messages.
        /// </summary>
        private bool isRootElement = true;

        public SoapParser()
        {
        }

        /// <summary>
        /// Fills aSoapElement and returns true only when the root is named Envelope and declares
        /// the SOAP 1.2 envelope namespace. The tree is filled even when the check fails, and the
        /// prefix found by ValidateVersion is not passed back to the caller.
        /// </summary>
        public bool parseMessage(string soapMessage, ref SoapElement aSoapElement)
        {
            int pos = 0;
            string activeNamespace = "";
            isRootElement = true;
            // DecodeMessage always returns true, so the result rests on the version check alone.
            DecodeMessage(soapMessage, ref pos, ref aSoapElement);
            return ValidateVersion(ref aSoapElement, out activeNamespace);
        }

        /// <summary>
        /// validate soap version
        /// </summary>
        /// <param name="aSoapElement">element contains soap</param>
        /// <param name="contentNamespace">message namespace</param>
        /// <returns>status if version namespace exist</returns>

        private bool ValidateVersion(ref SoapElement aSoapElement, out string contentNamespace)
        {
            // Stays empty whenever validation fails.
            contentNamespace = "";

            if (aSoapElement.AccessorName == EnvelopeTag)
            {
                // Every attribute of the root counts, not only xmlns ones, keyed by local name;
                // for xmlns:soap="..." the key is soap, because ExtractAttributes puts xmlns into
                // the attribute's namespace field.
                var nameSpaceList = GetNamespaceDeclaration(ref aSoapElement);
                foreach (var aNameSpace in nameSpaceList)
                {
                    // The first attribute whose value equals the SOAP 1.2 envelope namespace URI
                    // wins, and its key, the prefix, is handed out. The SOAP 1.1 envelope
                    // namespace does not match, so such a message fails validation.
                    if (aNameSpace.Value == "http://www.w3.org/2003/05/soap-envelope")
                    {
                        contentNamespace = aNameSpace.Key;
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// get packet body
        /// </summary>
        /// <param name="aSoapElement">soap element contains body</param>
        /// <param name="contentNamespace">envelope namespace</param>
        public SoapElement GetPacketBody(SoapElement aSoapElement, string contentNamespace)
        {
            // Returns null when no Body child exists: the lookup yields null, reading AccessorName
            // on it throws, and the catch falls through to the null return. With an empty
            // contentNamespace any Body child matches, whatever its prefix.
            try
            {
                var resultElement = aSoapElement.GetChildElement(contentNamespace, BodyTag);
                Console.WriteLine(resultElement.AccessorName);
                return resultElement;
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// get packet header value containing namespace
        /// </summary>
        /// <param name="aSoapElement">soap element</param>
        /// <returns>dictioanry namespace</returns>
        public Dictionary<string, string> GetNamespaceDeclaration(ref SoapElement aSoapElement)
        {
            // ToDictionary throws an ArgumentException when two attributes share a local name,
            // e.g. xmlns:a and b:a both give key a, so such a root makes parseMessage throw
            // instead of returning false.
            var nameSpaceList = (from attr in aSoapElement.GetAllAttribute() select attr).ToDictionary(sa => sa.accessorName, sa => sa.elementValue);
            return nameSpaceList;
        }

        /// <summary>
        /// Walks the message as a stack of open elements. A start tag, unless empty, makes the new
        /// element current and pushes its parent; an end tag, or any failed tag read, ends the inner
        /// loop, and the outer loop pops back to the parent. The outer loop stops once the stack is
        /// empty.
        /// </summary>
        private bool DecodeMessage(string soapMessage, ref int currentPos, ref SoapElement aSoapElement)
        {
            // Ancestors of the current element, pushed on each non-empty start tag and popped
            // after each end tag; parentMessages is pushed and popped in step and holds the same
            // normalized text each time.
            var parentElements = new Stack<SoapElement>();
            var parentMessages = new Stack<string>();
            var currentElement = aSoapElement;

            soapMessage = NormalizeMessage(soapMessage);

            bool endTag = false;
            bool emptyTag = false;
            bool checkTag = false;

            while (true)
            {
                while (currentPos < soapMessage.Length && currentPos >= 0)
                {
                    // Tags are found by '<' alone; text between tags is not scanned here, since
                    // ExtractBeginTag has already taken it as the element value.
                    int tagPos = soapMessage.IndexOf("<", currentPos);

                    if (tagPos >= 0)
                    {
                        // ExtractBeginTag expects the position just after '<' and leaves it past
                        // the tag, and past the first character of any text that follows.
                        currentPos = tagPos + 1;
                        BeginTag bt;
                        checkTag = ExtractBeginTag(soapMessage, ref currentPos, ref endTag, ref emptyTag, out bt);

                        if (checkTag)
                        {
                            // The XML declaration, or any other processing instruction, is no
                            // element.
                            if (bt.tagAccessor.StartsWith("?"))
                            {
                                continue;
                            }

                            SoapElement nextElement;

                            // The first element of each message fills the caller's element itself.
                            if (isRootElement)
                            {
                                isRootElement = false;

                                // Overwrites name, prefix and value of the caller's element but
                                // keeps its children list, so an element passed in a second time
                                // collects the new children beside the old ones.
                                currentElement.AccessorName = bt.tagAccessor;
                                currentElement.NamespaceName = bt.tagNS;
                                currentElement.ElementValue = bt.tagValue;
                                ExtractAttributes(ref currentElement, bt.tagAttributeString);

                                // The root is pushed below as its own parent, so after its end tag
                                // the scan resumes with the root still current, and any element
                                // after the envelope becomes another child of the root.
                                nextElement = currentElement;
                            }
                            else
                            {
                                var tempElement = new SoapElement(bt.tagAccessor, bt.tagNS, bt.tagValue);
                                ExtractAttributes(ref tempElement, bt.tagAttributeString);
                                currentElement.AddChildElement(tempElement);
                                nextElement = tempElement;
                            }

                            // An empty element has no content, so it stays a leaf of the current one.
                            if (emptyTag)
                            {
                                // ExtractBeginTag never clears this flag, so without resetting it
                                // the next start tag would also be taken as empty and lose its
                                // children.
                                emptyTag = false;
                                continue;
                            }

                            parentElements.Push(currentElement);
                            parentMessages.Push(soapMessage);
                            currentElement = nextElement;
                            // ExtractBeginTag only ever sets these ref flags to true, so they must
                            // be cleared before the next tag is read.
                            endTag = false;
                            emptyTag = false;

                            continue;
                        }
                        else
                        {
                            if (endTag)
                            {
                                // Both branches end the level, so a mismatched end tag still
                                // closes the current element; the comparison only chooses which
                                // line is written to the console.
                                if (bt.tagAccessor == currentElement.AccessorName && bt.tagNS == currentElement.NamespaceName)
                                {
                                    Console.WriteLine("yoi");
                                    break;
                                }
                                else
                                {
                                    Console.WriteLine("salah");
                                    break;
                                }

                            }
                            else
                            {
                                // A failed read that is no end tag, such as '<>' or a '<' with no
                                // later '>', also closes the current element, and scanning of the
                                // parent resumes just after that '<'.
                                break;
                            }
                        }
                    }

                    // Reached only when no '<' remains, since every branch above continues or
                    // breaks. Setting the position to -1 keeps the inner loop from running again,
                    // so the outer loop pops every remaining level and then stops.
                    checkTag = false;
                    currentPos = tagPos;
                }

                if (parentElements.Count == 0)
                {
                    break;
                }

                // The position is left where the end tag was read, so the parent's scan resumes
                // right after it.
                currentElement = parentElements.Pop();
                soapMessage = parentMessages.Pop();
                endTag = false;
                emptyTag = false;
                checkTag = true;
            }
            return true;
        }

        private static string NormalizeMessage(string soapMessage)
        {
            // Only '\n' becomes a space; carriage returns and tabs stay and are later treated as
            // ordinary characters. Replace makes one non-overlapping pass, so four spaces become
            // two and three spaces also become two, not one.
            soapMessage = soapMessage.Replace("\n", " ");
            soapMessage = soapMessage.Replace("  ", " ");
            Console.WriteLine(soapMessage.Length);
            return soapMessage;
        }

        public void ExtractAttributes(ref SoapElement aSoapElement, string beginTag)
        {
            var attrList = new List<SoapAttribute>();
            // The whole tag text, element name included, is split at each single space; tokens
            // with no '=' after their first character, such as the name itself, are skipped.
            var attrStrings = beginTag.Split(' ');

            foreach (var attrString in attrStrings)
            {
                var firstIndexEqualOp = attrString.IndexOf("=");
                if (firstIndexEqualOp > 0)
                {
                    // The colon search covers only the characters before '=', so a colon inside
                    // the value, as in a URI, is not taken as a prefix separator. Example:
                    // xmlns:soap="uri" has '=' at 10 and ':' at 5, giving namespaceName xmlns,
                    // accessorName soap (4 characters from index 6) and value uri.
                    var firstIndexNameColonOp = attrString.IndexOf(":", 0, firstIndexEqualOp);
                    SoapAttribute soapAttr = new SoapAttribute { elementValue = ExtractStringQuotes(attrString.Substring(firstIndexEqualOp + 1, attrString.Length - (firstIndexEqualOp + 1))) };

                    if (firstIndexNameColonOp > 0)
                    {
                        soapAttr.accessorName = attrString.Substring(firstIndexNameColonOp + 1, firstIndexEqualOp - firstIndexNameColonOp - 1);
                        soapAttr.namespaceName = attrString.Substring(0, firstIndexNameColonOp);
                    }
                    else
                    {
                        soapAttr.accessorName = attrString.Substring(0, firstIndexEqualOp);
                    }

                    attrList.Add(soapAttr);
                }
            }

            // With no attribute found the element keeps its current list instead of receiving an
            // empty one.
            if(attrList.Count > 0)
            {
                aSoapElement.SetAttribute(attrList);
            }
        }

        /// <summary>
        /// extract begin tag to element structure
        /// </summary>
        /// <param name="soapMessage">packet message</param>
        /// <param name="currentPos">caret pos in packet</param>
        /// <param name="isEndTag">element contains end tag status</param>
        /// <param name="isEmptyTag">element contains empty tag status</param>
        /// <param name="bt">begin tag of the element</param>
        /// <returns>status if begin than >= 0</returns>
        public bool ExtractBeginTag(string soapMessage, ref int currentPos, ref bool isEndTag, ref bool isEmptyTag, out BeginTag bt)
        {
            // currentPos must point just after '<'; the tag ends at the first '>' from there.
            int tagEnd = soapMessage.IndexOf(">", currentPos);
            bt = new BeginTag();

            // True only when the character at currentPos is '/', marking an end tag; the slash is
            // then skipped so the name starts at the new position.
            if (soapMessage.IndexOf("/", currentPos) == currentPos)
            {
                isEndTag = true;
                currentPos = currentPos + 1;
            }

            // Fails for an empty tag body, as in '<>' or '</>', or when no '>' follows; bt then
            // keeps its null fields.
            if (tagEnd > currentPos)
            {
                // A '/' right before '>' marks a self-closing element such as <a/>.
                if (soapMessage[tagEnd - 1] == '/')
                {
                    isEmptyTag = true;
                }

                // The '/' that closes an empty element is no part of its name or attributes.
                bt.tagAttributeString = soapMessage.Substring(currentPos, tagEnd - currentPos - (isEmptyTag ? 1 : 0));
                // Name and prefix come from the text before the first space; the rest stays in
                // tagAttributeString for ExtractAttributes.
                SplitNSFromMessage(bt.tagAttributeString, out bt.tagNS, out bt.tagAccessor);
                currentPos = tagEnd + 1;

                Console.WriteLine("st : " + soapMessage.Length + "  Pos : " + currentPos);

                // GetNextChar skips spaces and leaves currentPos one past the first other
                // character. If that is '<', the element has no text and the position is stepped
                // back onto the '<' so DecodeMessage finds it.
                char charStatus = GetNextChar(soapMessage, ref currentPos);

                // When the first text character is also the last one in the message, currentPos
                // equals the length after GetNextChar, so the else branch runs and that character
                // is not kept as a value.
                if (charStatus != '<' && currentPos < soapMessage.Length)
                {
                    bt.tagValue = ExtractElementValue(soapMessage, ref currentPos);
                }
                else
                {
                    bt.tagValue = "";
                    currentPos = currentPos - 1;
                }

                // End tags are read fully so the caller can compare names and the position moves
                // past them, yet false is reported; any text after an end tag is discarded along
                // with bt.
                if (isEndTag)
                {
                    return false;
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// extract element value
        /// </summary>
        /// <param name="soapMessage">packet message</param>
        /// <param name="currentPos">current caret pos</param>
        /// <returns>value string</returns>
        public string ExtractElementValue(string soapMessage, ref int currentPos)
        {
            // currentPos is one past the first text character, as left by GetNextChar, hence the
            // -1 below. The value runs to the next '<' or the end and keeps trailing spaces: in
            // '<a> hi </a>' it is 'hi '. currentPos itself is not moved.
            int tagEndSearch = soapMessage.IndexOf('<', currentPos);
            if (tagEndSearch < 0)
            {
                tagEndSearch = soapMessage.Length;
            }
            return soapMessage.Substring(currentPos - 1, tagEndSearch - (currentPos - 1));
        }

        /// <summary>
        /// get next non space char
        /// </summary>
        /// <param name="message">sorce mesasge</param>
        /// <param name="position">caret pos</param>
        /// <returns>next char</returns>
        public char GetNextChar(string message, ref int position)
        {
            // Only the space character is skipped; at the end of the message ' ' comes back with
            // position equal to the length, so a returned space always means the end was reached.
            char result = ' ';

            while (result == ' ')
            {
                if (position >= message.Length)
                {
                    break;
                }
                result = message[position];
                position++;
            }
            return result;
        }

        /// <summary>
        /// split namespace from element accessor
        /// </summary>
        /// <param name="msgString">element accessor</param>
        /// <param name="nsValue">namespace output</param>
        /// <param name="accessor">accessor out</param>
        public void SplitNSFromMessage(string msgString, out string nsValue, out string accessor)
        {
            // A colon counts as prefix separator only when it comes before the first space.
            // Examples: 'soap:Envelope xmlns:soap=...' gives soap and Envelope; 'Envelope
            // xmlns:soap=...' gives an empty prefix and Envelope; 'soap:Body' gives soap and Body.
            int indexNS = msgString.IndexOf(":");
            int indexSpace = msgString.IndexOf(" ");

            nsValue = "";
            accessor = "";

            if (indexSpace > 0 && indexNS > 0 && indexNS < indexSpace)
            {
                nsValue = msgString.Substring(0, indexNS);
                accessor = msgString.Substring(indexNS + 1, indexSpace - 1 - indexNS);
                return;
            }
            if (indexSpace < 0 && indexNS > 0)
            {
                nsValue = msgString.Substring(0, indexNS);
                accessor = msgString.Substring(indexNS + 1, msgString.Length - 1 - indexNS);
                return;
            }
            if (indexSpace > 0 && (indexNS < 0 || indexNS > indexSpace))
            {
                accessor = msgString.Substring(0, indexSpace);
                return;
            }

            // Reached for a bare name like Body, and also when the colon or the space sits at
            // index 0, in which case the whole text becomes the accessor.
            accessor = msgString;
            return;
        }

        /// <summary>
        /// extract string containing quote
        /// </summary>
        /// <param name="msgString">string with quote</param>
        /// <returns>string without quote</returns>
        public string ExtractStringQuotes(string msgString)
        {
            // Splits at both single and double quotes and returns the first piece that is not
            // blank, so "abc" gives abc, and text with no quotes comes back trimmed. If every
            // piece is blank, as for "", the input is returned unchanged, quotes included.
            var splitArray = msgString.Trim().Split('\'', '\"');
            for (var i = 0; i < splitArray.Length; ++i)
            {
                if (splitArray[i] != null && splitArray[i].Trim() != "") return splitArray[i];
            }
            
            return msgString;
        }

        /// <summary>
        /// Result of one ExtractBeginTag call; tagAttributeString holds the whole text between
        /// '&lt;' and '&gt;', element name included, without the leading '/' of an end tag or the
        /// trailing '/' of an empty one.
        /// </summary>
        public struct BeginTag
        {
            public string tagValue;
            public string tagNS;
            public string tagAccessor;
            public string tagAttributeString;
        }
    }


    /// <summary>
    /// SoapElement Helper
    /// </summary>
    public class SoapElement
    {
        /// <summary>
        /// Children in the order they were added, which for parsed messages is document order;
        /// lookups return the first match in this order.
        /// </summary>
        readonly List<SoapElement> childElementCol;
        /// <summary>
        /// Replaced as a whole by SetAttribute, which stores the given list itself rather than a
        /// copy, so later changes to that list show here.
        /// </summary>
        List<SoapAttribute> attributeCol;
        string accessorName;
        string namespaceName;
        string elementValue;

        public string AccessorName
        {
            get { return accessorName; }
            set { accessorName = value; }
        }

        public string NamespaceName
        {
            get { return namespaceName; }
            set { namespaceName = value; }
        }

        public string ElementValue
        {
            get { return elementValue; }
            set { elementValue = value; }
        }

        public SoapElement()
        {
            childElementCol = new List<SoapElement>();
            attributeCol = new List<SoapAttribute>();

            accessorName = "";
            namespaceName = "";
            elementValue = "";
        }

        public SoapElement(string accessorName, string namespaceName, string elementValue)
            : this()
        {
            this.accessorName = accessorName;
            this.namespaceName = namespaceName;
            this.elementValue = elementValue;
        }

        /// <summary>
        /// Insert child element to parent element
        /// </summary>
        /// <param name="childElement">Child element to be inserted to parent element</param>
        public void AddChildElement(SoapElement childElement)
        {
            childElementCol.Add(childElement);
        }

        /// <summary>
        /// Get child element by accessor name
        /// </summary>
        /// <param name="elementName">Child element accessor name</param>
        /// <returns>Child element if element match, otherwise null</returns>
        public SoapElement GetChildElement(string elementName)
        {
            // Passes an empty namespace, which matches a child with any prefix or none.
            return GetChildElement("", elementName);
        }

        public SoapElement[] GetAllChildElement()
        {
            // A new array on each call; the elements in it are the same objects as in the tree.
            return childElementCol.ToArray();
        }

        /// <summary>
        /// Get child element with name space filter
        /// </summary>
        /// <param name="namespaceVal">XML namespace</param>
        /// <param name="elementName">Accessor Name</param>
        /// <returns>Your child element</returns>
        public SoapElement GetChildElement(string namespaceVal, string elementName)
        {
            // The first child with this local name wins; a non-empty namespaceVal also requires an
            // equal prefix, while an empty one accepts any prefix. Null when nothing matches.
            foreach (SoapElement element in childElementCol)
            {
                if (elementName == element.accessorName)
                {
                    if (namespaceVal != "")
                    {
                        if (namespaceVal == element.namespaceName)
                        {
                            return element;
                        }
                    }
                    else
                    {
                        if (namespaceVal == "")
                        {
                            return element;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Set attribute of the element
        /// </summary>
        /// <param name="attributeCol">Attribute of the element</param>
        public void SetAttribute(List<SoapAttribute> attributeCol)
        {
            this.attributeCol = attributeCol;
        }

        /// <summary>
        /// Get element attribute
        /// </summary>
        /// <param name="attributeName">attribute name</param>
        /// <returns>Attribute if exist, otherwise an empty attribute</returns>
        public SoapAttribute GetAttribute(string attributeName)
        {
            return GetAttribute("", attributeName);
        }

        public SoapAttribute[] GetAllAttribute()
        {
            // A new array on each call; GetNamespaceDeclaration builds its dictionary from it.
            return attributeCol.ToArray();
        }

        /// <summary>
        /// Get attribute with specified name space
        /// </summary>
        /// <param name="namespaceVal">XML namespace</param>
        /// <param name="attributeName">Attribute name</param>
        /// <returns>Your attribute</returns>
        public SoapAttribute GetAttribute(string namespaceVal, string attributeName)
        {
            // Same matching rule as GetChildElement, but a miss yields a new SoapAttribute instead
            // of null, so absence cannot be tested by comparing with null.
            foreach (SoapAttribute attr in attributeCol)
            {
                if (attributeName == attr.accessorName)
                {
                    if (namespaceVal != "")
                    {
                        if (namespaceVal == attr.namespaceName)
                        {
                            return attr;
                        }
                    }
                    else
                    {
                        if (namespaceVal == "")
                        {
                            return attr;
                        }
                    }
                }
            }

            return new SoapAttribute();
        }

    }
}
