/*
 * Builds the XML text of a Windows WLAN profile for one access point. XElementNode wraps an
 * XElement in a fixed namespace and offers chainable calls for adding text children, nested nodes
 * and attributes. genWifiProfile creates the nodes and links them into the tree, then fills in the
 * security values. That order works because a node added to a parent is the same element object
 * that later Value writes change.
 */
using System;
using System.Text;
using System.Xml.Linq;

namespace BrinoZo
{
    class XElementNode
    {
        XElement _root;
        XNamespace _nameSpace;

        /// <summary>
        /// The namespace is kept so that every child added by name lands in it too; a null value
        /// leaves the element empty.
        /// </summary>
        public XElementNode(string name, string value = null, string nameSpace = null)
        {
            if (nameSpace != null)
            {
                _nameSpace = nameSpace;
            }

            _root = new XElement(_nameSpace+name);
            if(value != null)
            {
                _root.Value = value;
            }
            Value = value;
        }

        /// <summary>
        /// Adds a text child in this node's namespace and returns this node so calls can be
        /// chained.
        /// </summary>
        public XElementNode addChildNode(string name, string value)
        {
            XElement xe = new XElement(_nameSpace + name);
            if (value != null)
            {
                xe.Value = value;
            }
            _root.Add(xe);
            return this;
        }

        /// <summary>
        /// Attaches the other node's element itself, so values set on that node afterwards still
        /// show up in this tree.
        /// </summary>
        public XElementNode addChildNode(XElementNode node)
        {
            XElement xe = node.Root;
            _root.Add(xe);
            return this;
        }

        public XElementNode appendAtribute(string name, string value)
        {
            XAttribute att = new XAttribute(name, value);
            _root.Add(att);
            return this;
        }

        /// <summary>
        /// Wraps the tree in a document with a UTF-8 declaration and returns its text.
        /// </summary>
        public override string ToString()
        {
            XDocument doc = new XDocument(new XDeclaration("1.0", "utf-8", "yes"));
            doc.Add(_root);
            return doc.ToString();
        }

        public XElement Root {get {return _root;}}
        public string Name {get {return _root.Name.LocalName;}}
        /// <summary>
        /// Setting null is ignored, so the previous text stays.
        /// </summary>
        public string Value
        {
            get { return _root.Value; }
            set 
            {
                if (value != null)
                {
                    _root.Value = value;
                }
            }
        }
        
    }

    class WifiProfileRepo
    {
        /// <summary>
        /// Maps ap to the profile elements name, SSIDConfig (SSID in hex and plain text),
        /// connectionType ESS, connectionMode manual and MSM security. Authentication and
        /// encryption default to WPA2PSK and AES for values not matched below. For example, WPA2PSK
        /// with AES yields WPA2PSK, AES and a passPhrase key, while None with None yields open,
        /// none and no sharedKey element.
        /// </summary>
        public string genWifiProfile(WifiAccessPoint ap)
        {
            XElementNode rootNode = new XElementNode("WLANProfile", null, "http://www.microsoft.com/networking/WLAN/profile/v1");
            rootNode.appendAtribute("xmlns", "http://www.microsoft.com/networking/WLAN/profile/v1");
            string ssidStr = ap.SSID;
            XElementNode nameNode = new XElementNode("name", ssidStr, "http://www.microsoft.com/networking/WLAN/profile/v1");
            rootNode.addChildNode(nameNode);

            XElementNode ssidConfigNode = new XElementNode("SSIDConfig", null, "http://www.microsoft.com/networking/WLAN/profile/v1");
            XElementNode ssidNode = new XElementNode("SSID", null, "http://www.microsoft.com/networking/WLAN/profile/v1");
            XElementNode hexNode = new XElementNode("hex", _convertString2Hex(ssidStr), "http://www.microsoft.com/networking/WLAN/profile/v1");
            ssidNode.addChildNode(hexNode);

            XElementNode ssidNameNode = new XElementNode("name", ssidStr, "http://www.microsoft.com/networking/WLAN/profile/v1");
            ssidNode.addChildNode(ssidNameNode);

            ssidConfigNode.addChildNode(ssidNode);
            rootNode.addChildNode(ssidConfigNode);

            XElementNode connTypeNode = new XElementNode("connectionType", "ESS", "http://www.microsoft.com/networking/WLAN/profile/v1");
            rootNode.addChildNode(connTypeNode);
            XElementNode connModeNode = new XElementNode("connectionMode", "manual", "http://www.microsoft.com/networking/WLAN/profile/v1");
            rootNode.addChildNode(connModeNode);

            XElementNode msmNode = new XElementNode("MSM", null, "http://www.microsoft.com/networking/WLAN/profile/v1");
            XElementNode securityNode = new XElementNode("security", null, "http://www.microsoft.com/networking/WLAN/profile/v1");

            XElementNode authEncryptionNode = new XElementNode("authEncryption", null, "http://www.microsoft.com/networking/WLAN/profile/v1");
            XElementNode authenticationNode = new XElementNode("authentication", null, "http://www.microsoft.com/networking/WLAN/profile/v1");
            XElementNode encryptionNode = new XElementNode("encryption", null, "http://www.microsoft.com/networking/WLAN/profile/v1");

            XElementNode useOneXNode = new XElementNode("useOneX", null, "http://www.microsoft.com/networking/WLAN/profile/v1");

            authEncryptionNode.addChildNode(authenticationNode);
            authEncryptionNode.addChildNode(encryptionNode);
            authEncryptionNode.addChildNode(useOneXNode);
            securityNode.addChildNode(authEncryptionNode);
            msmNode.addChildNode(securityNode);
            rootNode.addChildNode(msmNode);

            // Set after useOneX was attached; the value still reaches the output because the
            // element was added, not copied.
            useOneXNode.Value = "false";
            
            WifiSecurity security = ap.Security;
            WifiEncryption encrypt = ap.Encryption;
            string authStr = "WPA2PSK";
            // WEP security maps to open authentication, with the key then going in sharedKey.
            if (security == WifiSecurity.None || security == WifiSecurity.WEP)
            {
                authStr = "open";
            }
            else if (security == WifiSecurity.WPAPSK)
            {
                authStr = "WPAPSK";
            }
            else if (security == WifiSecurity.WPA2PSK)
            {
                authStr = "WPA2PSK";
            }

            string encryptStr = "AES";
            if (encrypt == WifiEncryption.WEP)
            {
                encryptStr = "WEP";
            }
            else if (encrypt == WifiEncryption.TKIP)
            {
                encryptStr = "TKIP";
            }
            else if (encrypt == WifiEncryption.AES)
            {
                encryptStr = "AES";
            }
            else if (encrypt == WifiEncryption.None)
            {
                encryptStr = "none";
            }

            authenticationNode.Value = authStr;
            encryptionNode.Value = encryptStr;

            // The block is added when either side is not None, so WEP security with no encryption
            // still carries a passPhrase key.
            if (security != WifiSecurity.None || encrypt != WifiEncryption.None)
            {
                XElementNode sharedKeyNode = new XElementNode("sharedKey", null, "http://www.microsoft.com/networking/WLAN/profile/v1");
                XElementNode keyMaterialNode = new XElementNode("keyMaterial", null, "http://www.microsoft.com/networking/WLAN/profile/v1");
                XElementNode keyTypeNode = new XElementNode("keyType", null, "http://www.microsoft.com/networking/WLAN/profile/v1");
                XElementNode protectedNode = new XElementNode("protected", null, "http://www.microsoft.com/networking/WLAN/profile/v1");
                sharedKeyNode.addChildNode(keyTypeNode);
                sharedKeyNode.addChildNode(protectedNode);
                sharedKeyNode.addChildNode(keyMaterialNode);

                // WEP encryption stores the key as networkKey; every other encryption stores it as
                // passPhrase.
                if (encrypt == WifiEncryption.WEP)
                {
                    keyTypeNode.Value = "networkKey";
                }
                else
                {
                    keyTypeNode.Value = "passPhrase";
                }
                protectedNode.Value = "false";
                // The password goes in as plain text, and protected false marks it as not
                // encrypted.
                keyMaterialNode.Value = ap.Password;

                securityNode.addChildNode(sharedKeyNode);
            }

            return rootNode.ToString();
        }

        /// <summary>
        /// Returns the UTF-8 bytes of str as uppercase hex with no separators, so ab becomes 6162.
        /// Null or empty input returns null, which leaves the hex element empty.
        /// </summary>
        string _convertString2Hex(string str)
        {
            if (string.IsNullOrEmpty(str))
            {
                return null;
            }

            return BitConverter.ToString(Encoding.UTF8.GetBytes(str)).Replace("-", string.Empty);
        }
        }
}
