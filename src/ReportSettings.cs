using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Xml;

internal class ReportSettings
{
	private string title;
	private string description;
	private int priority;
	private bool isEnabled;
	private EncodingFormat kind;
	private bool isShared;
	private RSACryptoServiceProvider rsaProvider;
	private byte[] primaryKey;
	private byte[] secondaryKey;

	public string Title {
		get {
			return this.title;
		}
		set {
			this.title = value;
		}
	}

	public string Description {
		get {
			return this.description;
		}
		set {
			// Only a real change clears the derived keys and swaps in a new RSA provider.
			// Assigning the same text keeps both keys and the provider.
			if ((value != this.description)) {
				this.description = value;
				this.primaryKey = null;
				this.rsaProvider = CryptoUtilities.CreateRsaProvider();
				this.secondaryKey = null;
			}
		}
	}

	public int Priority {
		get {
			return this.priority;
		}
		set {
			if (((value < ValueTable.GetValue(7))
						|| (value > ValueTable.GetValue(8)))) {
				throw new System.ArgumentOutOfRangeException("ServicePort", "Must be between 1 and 65535.");
			}

			// The range check runs first, so an out-of-range value throws and leaves the stored
			// priority and keys unchanged.
			if ((value != this.priority)) {
				this.primaryKey = null;
				this.secondaryKey = null;
				this.priority = value;
			}
		}
	}

	public EncodingFormat Kind {
		get {
			return this.kind;
		}
		set {
			this.kind = value;
		}
	}

	public bool IsEnabled {
		get {
			return this.isEnabled;
		}
		set {
			this.isEnabled = value;
		}
	}

	public bool IsShared {
		get {
			return this.isShared;
		}
		set {
			this.isShared = value;
		}
	}

	public int ModeCode {
		get {
			return (this.isShared ? ValueTable.GetValue(10) : ValueTable.GetValue(9));
		}
	}

	internal System.Security.Cryptography.RSACryptoServiceProvider SigningProvider {
		get {
			return this.rsaProvider;
		}
	}

	/// <summary>
	/// Built lazily: a null value makes KeyLicenseProvider.EncryptEnvelope fill it from the current
	/// settings. Setting Description or Priority clears it, so the next read rebuilds it.
	/// </summary>
	internal byte[] PrimaryKey {
		get {
			if ((this.primaryKey == null)) {
				KeyLicenseProvider.EncryptEnvelope(this);
			}

			return this.primaryKey;
		}
		set {
			this.primaryKey = value;
		}
	}

	internal byte[] SecondaryKey {
		get {
			if ((this.secondaryKey == null)) {
				KeyLicenseProvider.EncryptEnvelope(this);
			}

			return this.secondaryKey;
		}
		set {
			this.secondaryKey = value;
		}
	}

	public virtual void LoadFromXml(string xml)
	{
		System.Xml.XmlReader xmlReader = new System.Xml.XmlTextReader(xml, System.Xml.XmlNodeType.Element, null);
		this.ReadElements(xmlReader);
		xmlReader.Close();
	}

	/// <summary>
	/// Loads the licence parameters embedded in the program under that name. None ship with these
	/// sources, so the settings stay empty and every key is refused.
	/// </summary>
	public void __n7251274eafa01bbf49e54d46(string path)
	{
		using (var stream = typeof(ReportSettings).Assembly.GetManifestResourceStream(path)) {
			if (stream != null) {
				this.LoadFromXml(new System.IO.StreamReader(stream).ReadToEnd());
			}
		}
	}

	public virtual string SaveToXml(bool includeDetails)
	{
		System.Xml.XmlTextWriter xmlWriter = null;
		string xml = null;
		System.IO.StringWriter tw = new System.IO.StringWriter();
		xmlWriter = new System.Xml.XmlTextWriter(tw);
		this.WriteElements(xmlWriter, includeDetails);
		xml = tw.ToString();
		tw.Close();
		xmlWriter.Close();

		return xml;
	}

	/// <summary>
	/// Elements may come in any order. An unrecognised element throws, so every name written by
	/// WriteElements must have a case here.
	/// </summary>
	public virtual void ReadElements(System.Xml.XmlReader reader)
	{
		reader.ReadStartElement();

		while (reader.IsStartElement()) {
			switch (reader.Name) {
				case "ServiceAddress":
					this.title = reader.ReadElementString();
					continue;
				case "ServiceName":
					this.description = reader.ReadElementString();
					continue;
				case "RSA":
					CryptoUtilities.ReadRsaKey(this.rsaProvider, reader, "RSA");
					continue;
				case "ServiceRsaExp":
					this.primaryKey = CryptoUtilities.ReadNamedBase64Element(reader, "ServiceRsaExp");
					continue;
				case "ServiceRsaMod":
					this.secondaryKey = CryptoUtilities.ReadNamedBase64Element(reader, "ServiceRsaMod");
					continue;
				case "ServicePort":
					// The invariant culture matches the writer's format. This path skips the
					// Priority range check.
					this.priority = int.Parse(reader.ReadElementString(), System.Globalization.CultureInfo.InvariantCulture);
					continue;
				case "ServiceHttps":
					this.isEnabled = bool.Parse(reader.ReadElementString());
					continue;
				case "Security":
					this.kind = ((EncodingFormat)(System.Enum.Parse(typeof(EncodingFormat), reader.ReadElementString())));
					continue;
				case "SendMessage":
					this.isShared = bool.Parse(reader.ReadElementString());
					continue;
			}

			string message = "Unknown InlineField attribute ({0}).";
			throw new System.InvalidOperationException(string.Format(message, reader.Name));
		}

		reader.ReadEndElement();
	}

	public virtual void WriteElements(System.Xml.XmlWriter writer, bool includeDetails)
	{
		writer.WriteStartElement("ServiceSetting");
		writer.WriteElementString("ServiceAddress", this.Title);
		if (includeDetails) {
			writer.WriteElementString("ServiceName", this.Description);
		}

		CryptoUtilities.WriteRsaKey(this.SigningProvider, writer, "RSA", includeDetails);
		// Reading PrimaryKey and SecondaryKey here may run EncryptEnvelope as a side effect, so
		// saving can fill the derived keys.
		writer.WriteElementString("ServiceRsaExp", System.Convert.ToBase64String(this.PrimaryKey));
		writer.WriteElementString("ServiceRsaMod", System.Convert.ToBase64String(this.SecondaryKey));
		writer.WriteElementString("ServicePort", this.Priority.ToString(System.Globalization.CultureInfo.InvariantCulture));
		// isEnabled defaults to false, so the element is written only when it is true.
		if ((this.IsEnabled == true)) {
			writer.WriteElementString("ServiceHttps", this.IsEnabled.ToString(System.Globalization.CultureInfo.InvariantCulture));
		}

		// A default Kind is omitted and is restored on load by leaving the field as it is.
		if ((this.Kind != default(EncodingFormat))) {
			writer.WriteElementString("Security", this.Kind.ToString());
		}
		// The constructor sets isShared to true, so only false is written. A missing element
		// leaves the true default on reload.
		if ((this.IsShared == false)) {
			writer.WriteElementString("SendMessage", this.IsShared.ToString(System.Globalization.CultureInfo.InvariantCulture));
		}

		writer.WriteEndElement();
	}

	/// <summary>
	/// The priority starts at the lower bound that the Priority setter accepts.
	/// </summary>
	public ReportSettings()
	{
		this.priority = ValueTable.GetValue(7);
		this.isShared = true;
		this.rsaProvider = CryptoUtilities.CreateRsaProvider();
	}
}
