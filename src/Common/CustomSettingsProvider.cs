/*
 * Stores application settings as XML in a file under the app's data folder. Initialize must run
 * first, because it sets the file path that reads and writes use. Reads take each property's text
 * from /configuration/userSettings/<name> and fall back to the property's default. Writes rebuild
 * the whole document from the given values and overwrite the file.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Reflection;
using System.Xml;

namespace LayoutIndicator.Common;

public class CustomSettingsProvider : SettingsProvider {
    private string _filePath;
    public override string ApplicationName {
	get {
	    return AppDomain.CurrentDomain.FriendlyName;
	}
	// Assignments are ignored, so the name always comes from the current app domain.
	set {}
    }

    public override string Name {
	get {
	    return "CustomSettingsProvider";
	}
    }

    public override void Initialize(string name, NameValueCollection config) {
	if (string.IsNullOrEmpty(name)) {
	    name = Name;
	}

	if (config == null) {
	    config = new NameValueCollection();
	}

	base.Initialize(name, config);

	string exeName = Assembly.GetExecutingAssembly().GetName().Name;
	// For an assembly named App, settings go to App.user.config in the data folder.
	_filePath = Path.Combine(App_Code.Helpers.FileHelper.dataPath, exeName + ".user.config");
    }

    public override SettingsPropertyValueCollection GetPropertyValues(SettingsContext context, SettingsPropertyCollection properties) {
	var values = new SettingsPropertyValueCollection();

	var doc = new XmlDocument();
	if (File.Exists(_filePath)) {
	    try {
		doc.Load(_filePath);
	    } catch {
		// An unreadable file is treated as empty, so every property gets its default.
		doc = new XmlDocument();
	    }
	}

	foreach (SettingsProperty property in properties) {
	    var value = new SettingsPropertyValue(property) {
		IsDirty = false
	    };

	    try {
		// The property name becomes an XPath step, and any lookup error also falls back to the
		// default.
		var node = doc.SelectSingleNode("/configuration/userSettings/" + property.Name);
		if (node != null) {
		    value.SerializedValue = node.InnerText;
		}
		else {
		    if (property.DefaultValue != null) {
			value.SerializedValue = property.DefaultValue;
		    }
		}
	    } catch {
		value.SerializedValue = property.DefaultValue;
	    }

	    values.Add(value);
	}

	return values;
    }

    public override void SetPropertyValues(SettingsContext context, SettingsPropertyValueCollection values) {
	var directory = Path.GetDirectoryName(_filePath);
	if (!string.IsNullOrEmpty(directory)) {
	    Directory.CreateDirectory(directory);
	}

	// Nothing from the old file is merged in, and a null serialized value is written as an empty
	// element.
	var doc = new XmlDocument();
	var root = doc.CreateElement("configuration");
	doc.AppendChild(root);

	var userSettings = doc.CreateElement("userSettings");
	root.AppendChild(userSettings);

	foreach (SettingsPropertyValue value in values) {
	    var element = doc.CreateElement(value.Name);
	    element.InnerText = value.SerializedValue?.ToString() ?? "";
	    userSettings.AppendChild(element);
	}

	doc.Save(_filePath);
    }
}
