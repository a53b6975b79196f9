/*
 * Wraps a print ticket XML tree and a capabilities XML tree so callers can read and change feature
 * options, properties and parameters, and keeps a JSON object of extra settings that travels
 * inside the ticket as a base64 UTF-8 "__extra" parameter. When built from two XElements, copies
 * are taken and the extra settings load at once. When built from an IPrintSchemaTicket, callers
 * must run updateCapability and loadpt before any lookup, and doload to read the extra settings.
 * Setters find the feature in the capabilities tree, copy the chosen option or property into the
 * ticket and create missing Feature elements on the way. Commit writes the extra settings back,
 * saves the ticket XML, runs the asynchronous commit and blocks until it completes.
 */
using System.Linq;
using System.Collections.Generic;
using System.Threading;

using System;
using System.Text;
using System.Xml.Linq;
using System.IO;

using Microsoft.Samples.Printing.PrinterExtension.Types;

using RenneRa;
using JBusType;

namespace PrintTicketHelper
{
	public class PrintTicket
	{
		static string PrintSchema_Capabilities = "http://schemas.microsoft.com/windows/2003/08/printing/printschemaframework";
		static string ns_ScoredProperty = "http://schemas.microsoft.com/windows/2003/08/printing/printschemaframework";
		/// <summary>
		/// ns names every element that is searched or created; ns_ss qualifies the type attribute
		/// on new Value elements. Both come from the same URI string.
		/// </summary>
		XNamespace ns;
		XNamespace ns_ss;
		/// <summary>
		/// Set only by the session constructor; loadpt, updateCapability and Commit read or write
		/// through it.
		/// </summary>
		IPrintSchemaTicket _pt = null;
		IPrintSchemaCapabilities _cap = null;
		XElement cap = null;
		XElement _printTicket = null;
		/// <summary>
		/// Starts as an empty JSON object; doloadext replaces it from the ticket and Commit writes
		/// it back as "__extra".
		/// </summary>
		JsonValue extra = new JsonValue(json_t.Object);
		/// <summary>
		/// Guards cap and _printTicket; most lookups and edits of either tree hold it.
		/// </summary>
		object _lock = new object();
		bool isCapabilityLoaded = false;
		RenneRa.Handler hd = null;
		/// <summary>
		/// Both trees are copied, so edits here never change the caller's elements; the extra
		/// settings are read from the copied ticket.
		/// </summary>
		public PrintTicket(XElement cap, XElement pt)
		{
			ns = ns_ScoredProperty;
			ns_ss = PrintSchema_Capabilities;
			this._printTicket = new XElement(pt);
			this.cap = new XElement(cap);
			doloadext();
		}

		/// <summary>
		/// cap and _printTicket stay null until updateCapability and loadpt run.
		/// </summary>
		public PrintTicket(IPrintSchemaTicket mPt, string a_sessionID)
		{
			hd = Handler.GetSessionHandler(a_sessionID);
			ns = ns_ScoredProperty;
			ns_ss = PrintSchema_Capabilities;
			this._pt = mPt;
		}

		/// <summary>
		/// Capabilities are fetched once per instance; later calls return at once and do not see
		/// newer capabilities.
		/// </summary>
		public void updateCapability()
		{
			// load capability only once
			if (isCapabilityLoaded == true)
				return;

			_cap = _pt.GetCapabilities();
			using (Stream readCap = _cap.GetReadStream())
			{
				lock (_lock)
				{
					cap = XElement.Load(readCap);
					isCapabilityLoaded = true;
				}
			}
		}

		/// <summary>
		/// Each call replaces _printTicket with a fresh read from the ticket stream, dropping edits
		/// that were not committed. The logger calls mark the time before the lock wait and after
		/// the load.
		/// </summary>
		public void loadpt()
		{
			FWLogger.Logger.Performance("Wait Lock", "PrintTicket.loadpt", "PrintTicketHelper.cs", 188);
			lock (_lock)
			{
				using (Stream readPt = _pt.GetReadStream())
					_printTicket = XElement.Load(readPt);
			}
			FWLogger.Logger.Performance("Load Stream", "PrintTicket.loadpt", "PrintTicketHelper.cs", 193);
		}

		/// <summary>
		/// Always returns true; a missing or unreadable "__extra" leaves an empty object rather
		/// than failing.
		/// </summary>
		public bool doload()
		{
			lock (_lock)
			{
				doloadext();
				return true;
			}
		}



		/// <summary>
		/// load from printticket
		/// </summary>
		void doloadext()
		{
			// Reset first, so a missing parameter or bad data leaves an empty object instead of
			// older settings.
			extra = new JsonValue(json_t.Object);
			try
			{
				// GetParameterValue takes _lock again; that works under doload because C# locks
				// are reentrant on the same thread. It throws PrintTicketException when the
				// parameter is absent, which the outer catch turns into "no extra settings".
				string extra_bin = GetParameterValue("__extra");
				if (string.IsNullOrWhiteSpace(extra_bin))
				{
					return;
				}
				// Base64 or JSON errors are swallowed; extra is assigned only after parsing
				// succeeds, so it stays empty.
				try
				{
					UTF8Encoding uTF8 = new UTF8Encoding();

					byte[] bs = Convert.FromBase64String(extra_bin);
					string sret = uTF8.GetString(bs, 0, bs.Length);
					extra = JsonValue.parse(sret);
				}
				catch (Exception)
				{
				}
			}
			catch (PrintTicketException)
			{
			}
		}

		public string getExtra()
		{
			return extra.stringify(false);
		}

		public XNode GetPrintTicketAsXNode()
		{
			return _printTicket;
		}

		/// <summary>
		/// The extra settings are stored before the XML is saved, so the saved ticket carries them.
		/// For example, an empty object stringifies to "{}", whose UTF-8 bytes 7B 7D encode as
		/// "e30=".
		/// </summary>
		public void Commit()
		{
			string extra_str = extra.stringify(false);
			UTF8Encoding uTF8 = new UTF8Encoding();
			extra_str = Convert.ToBase64String(uTF8.GetBytes(extra_str));
			SetParameterValue("__extra", extra_str);

			// The write stream is disposed before the commit starts, so all written XML is flushed
			// first.
			Stream writeStream = _pt.GetWriteStream();
			try
			{
				_printTicket.Save(writeStream);
			}
			finally
			{
				if (writeStream != null)
				{
					writeStream.Dispose();
				}
			}

			// flag to wait operation on separate thread is complate.
			using (AutoResetEvent waitHandler = new AutoResetEvent(false))
			{
				// The Completed handler is attached before Start, so completion cannot be missed.
				// WaitOne has no timeout, so Commit returns only after Completed fires.
				IPrintSchemaAsyncOperation commitAction = _pt.CommitAsync(_pt);

				// callback events
				commitAction.Completed += new EventHandler<PrintSchemaAsyncOperationEventArgs>(
					delegate (object sender, PrintSchemaAsyncOperationEventArgs arg) { waitHandler.Set(); });
				commitAction.Start();

				waitHandler.WaitOne();
			}
			// This will trigger the PrintCore to reaload the print ticket to the true
			// value stored in the printer driver.
			_pt.NotifyXmlChanged();

		}

		/// <summary>
		/// Searches all descendants, not only children, for elements with the given name whose
		/// "name" attribute matches. It returns null on no match and throws
		/// InvalidOperationException on more than one. Every element with that name must carry a
		/// name attribute, or reading Value fails. It is also used for Option, Property and
		/// ParameterInit lookups.
		/// </summary>
		XElement FindFeature(XElement parent, XName name, string name_value)
		{
			return (from node in parent.Descendants(name) where node.Attribute("name").Value == name_value select node).SingleOrDefault();
		}

		/// <summary>
		/// Looks only at direct Option children and compares the Value text as a string, so
		/// "210000" does not match "210000.0". Two hits, even inside one option, make
		/// SingleOrDefault throw.
		/// </summary>
		XElement find_option_by_scoredprop(XElement el, string scoredProperty, string value)
		{
			return (from e in el.Elements(ns + "Option")
					from prop in e.Elements(ns + "ScoredProperty")
					where prop.Attribute("name").Value == scoredProperty
					from val in prop.Elements(ns + "Value")
					where val.Value == value
					select e).SingleOrDefault();
		}

		/// <summary>
		/// Matches only Property elements directly under an Option, not properties of the feature
		/// itself.
		/// </summary>
		XElement find_option_by_prop(XElement el, string property)
		{
			return (from e in el.Elements(ns + "Option")
					from prop in e.Elements(ns + "Property")
					where prop.Attribute("name").Value == property
					select e).SingleOrDefault();
		}

		/// <summary>
		/// Returns the ScoredProperty element itself rather than its option, matching on name only.
		/// </summary>
		XElement find_scoredprop_by_prop(XElement el, string scoredProperty)
		{
			return (from e in el.Elements(ns + "Option")
					from prop in e.Elements(ns + "ScoredProperty")
					where prop.Attribute("name").Value == scoredProperty
					select prop).SingleOrDefault();
		}

		#region PrintTicket OM Helper Functions
		/// <summary>
		/// Reads from the ticket, not the capabilities, and reports the first Option child's name.
		/// </summary>
		public string GetSelectedOption(string feature)
		{
			XElement ptFeature;
			string sret;
			lock (_lock)
			{
				ptFeature = FindFeature(_printTicket, ns + "Feature", feature);
				if (ptFeature == null)
				{
					throw new PrintTicketException("Print ticket does not contain the feature " + feature + "!");
				}
				sret = ptFeature.Element(ns + "Option").Attribute("name").Value;
			}
			return sret;
		}

		/// <summary>
		/// Picks the capability option whose scored property holds the value and puts a copy into
		/// the ticket. For example, feature F with scored property W and value "210000" selects the
		/// option whose W value is "210000".
		/// </summary>
		public void setOptionByScoredProperty(string feature, string scoredProperty, string value)
		{
			lock (_lock)
			{
				XElement ptFeature = FindFeature(cap, ns + "Feature", feature);
				if (ptFeature == null)
				{
					throw new PrintTicketException("Print ticket does not contain the feature " + feature + "!");
				}
				XElement newExtraOption = find_option_by_scoredprop(ptFeature, scoredProperty, value);
				if (newExtraOption == null)
				{
					throw new PrintTicketException("Print ticket does not contain the scored property " + scoredProperty + " and value " + value + "!");
				}
				// A copy keeps the capabilities document intact. The "constrained" marker and any
				// Property children describe capability data, so they are stripped before the
				// option goes into the ticket.
				newExtraOption = new XElement(newExtraOption);
				newExtraOption.SetAttributeValue("constrained", null);
				newExtraOption.Elements(ns + "Property").Remove();

				XElement ptTrueFeature = FindFeature(_printTicket, ns + "Feature", feature);
				if (ptTrueFeature != null)
				{
					// Only the first existing Option child is replaced.
					ptTrueFeature.Element(ns + "Option").Remove();
					ptTrueFeature.Add(newExtraOption);
				}
				else
				{
					ptTrueFeature = new XElement(ns + "Feature");
					ptTrueFeature.SetAttributeValue("name", feature);
					ptTrueFeature.Add(newExtraOption);
					_printTicket.Add(ptTrueFeature);
				}
			} // end of lock
		}

		/// <summary>
		/// Takes one of two paths, depending on whether the property sits on an option or directly
		/// on the feature. In both, the new value is first written into the capabilities element
		/// itself, so later reads of cap see it, and a copy then goes into the ticket.
		/// </summary>
		public void SetPropertyValue(string feature, string property, string value)
		{
			lock (_lock)
			{
				// find feature
				XElement ptFeature = FindFeature(cap, ns + "Feature", feature);
				if (ptFeature == null)
				{
					throw new PrintTicketException("Print ticket does not contain the feature " + feature + "!");
				}

				// find option holding the property
				XElement findScoreProp = find_option_by_prop(ptFeature, property);
				// No option holds the property, so it is looked up among the feature's
				// descendants.
				if (findScoreProp == null)
				{
					XElement prop = FindFeature(ptFeature, ns + "Property", property);
					prop.Element(ns + "Value").Value = value;
					// find original feature
					XElement oFeature = FindFeature(_printTicket, ns + "Feature", feature);
					if (oFeature != null)
					{
						XElement prop_cap = FindFeature(oFeature, ns + "Property", property);
						if (prop_cap != null)
						{
							prop_cap.Element(ns + "Value").Value = value;
						}
						else
						{
							oFeature.Add(new XElement(prop));
						}
					}
					else
					{
						oFeature = new XElement(ns + "Feature");
						oFeature.SetAttributeValue("name", feature);
						oFeature.Add(new XElement(prop));
						_printTicket.Add(oFeature);
					}
				}
				else
				{
					//find prop
					XElement prop = FindFeature(findScoreProp, ns + "Property", property);
					prop.Element(ns + "Value").Value = value;

					// find the original printticket
					XElement oFeature = FindFeature(_printTicket, ns + "Feature", feature);
					if (oFeature != null)
					{
						// The ticket's option is copied, its old property is dropped, and the new
						// property is added, so the option's other children are kept.
						XElement oOption = new XElement(oFeature.Element(ns + "Option"));
						if (oOption != null)
						{
							XElement oProp = FindFeature(oOption, ns + "Property", property);
							if (oProp != null)
							{
								oProp.Remove();
							}
						}
						oFeature.Element(ns + "Option").Remove();
						oOption.Add(new XElement(prop));
						oFeature.Add(oOption);
					}
					else
					{
						// The feature is added with a copy of the option holding the property.
						oFeature = new XElement(ns + "Feature");
						oFeature.SetAttributeValue("name", feature);
						// The copied option keeps its other Property children and any constrained
						// attribute, unlike the option copies made by setOptionByScoredProperty.
						oFeature.Add(new XElement(findScoreProp));
						_printTicket.Add(oFeature);
					}
				}
			} // end of lock
		}

		/// <summary>
		/// features is a JSON array path from outer to inner feature names. For ["A","B"], A is
		/// found anywhere in cap and B is found under A. The property's option at the innermost
		/// level gets the value, and the same path is built in the ticket.
		/// </summary>
		public void SetNestedPropertyValue(JBusType.JsonValue features, string property, string value)
		{
			lock (_lock)
			{
				string feature = (string)features[0];

				List<XElement> a_features_original = new List<XElement>();

				XElement search_feature = cap;
				foreach (JsonValue _feature in features)
				{
					XElement ret_feature = FindFeature(search_feature, ns + "Feature", (string)_feature);
					if (ret_feature == null)
					{
						throw new PrintTicketException("Print ticket does not contain the feature " + (string)_feature + "!");
					}
					a_features_original.Add(ret_feature);
					search_feature = ret_feature;
				}

				// nested fearure
				XElement ptTargetFeature = find_option_by_prop(a_features_original.Last(), property);
				if (ptTargetFeature == null)
				{
					throw new PrintTicketException("PrintTicket capability document does not contain the property");
				}

				XElement targetProp = FindFeature(ptTargetFeature, ns + "Property", property);
				// This writes the value into the capabilities tree, which is then copied into the
				// ticket below.
				targetProp.Element(ns + "Value").Value = value;

				XElement search_feature2 = _printTicket;
				foreach (var _feature in a_features_original)
				{
					// find nested feature
					XElement temp_searchfeature = FindFeature(search_feature2, ns + "Feature", _feature.Attribute("name").Value);
					if (temp_searchfeature == null)
					{
						// create feature
						XElement new_feature = new XElement(ns + "Feature");
						new_feature.SetAttributeValue("name", _feature.Attribute("name").Value);
						search_feature2.Add(new_feature);
						search_feature2 = new_feature;
					}
					else
					{
						search_feature2 = temp_searchfeature;
					}
				}
				// All Property elements and any earlier Option at the target level are removed, so
				// the feature holds the one option with the new value. Add copies an element that
				// already has a parent, so the capabilities tree keeps its own copy.
				search_feature2.Elements(ns + "Property").Remove();
				search_feature2.Elements(ns + "Option").Remove();
				search_feature2.Add(ptTargetFeature);
			} // end of lock
		}

		/// <summary>
		/// The same path walk as SetNestedPropertyValue. The option is matched by name among all
		/// descendants of the innermost feature, so an option in a deeper nested feature can match
		/// too.
		/// </summary>
		public void SetSelectedOption(JsonValue features, string option)
		{
			lock (_lock)
			{
				string feature = (string)features[0];

				List<XElement> a_features_original = new List<XElement>();

				XElement search_feature = cap;
				for (int i = 0; i < features.Count(); i++)
				{
					XElement ret_feature = FindFeature(search_feature, ns + "Feature", (string)features[i]);
					if (ret_feature == null)
					{
						throw new PrintTicketException("Print ticket does not contain the feature " + (string)features[i] + "!");
					}
					a_features_original.Add(ret_feature);
					search_feature = ret_feature;
				}
				XElement ptTargetFeature = FindFeature(a_features_original.Last(), ns + "Option", option);
				if (ptTargetFeature == null)
				{
					throw new PrintTicketException("PrintTicket capability document does not contain the option" + option + "!");
				}
				// Copied and stripped of the constrained marker and Property children, as in
				// setOptionByScoredProperty.
				ptTargetFeature = new XElement(ptTargetFeature);
				ptTargetFeature.SetAttributeValue("constrained", null);
				ptTargetFeature.Elements(ns + "Property").Remove();

				XElement search_feature2 = _printTicket;
				foreach (var _feature in a_features_original)
				{
					// find nested feature
					XElement temp_searchfeature = FindFeature(search_feature2, ns + "Feature", _feature.Attribute("name").Value);
					if (temp_searchfeature == null)
					{
						// create feature
						XElement new_feature = new XElement(ns + "Feature");
						new_feature.SetAttributeValue("name", _feature.Attribute("name").Value);
						search_feature2.Add(new_feature);
						search_feature2 = new_feature;
					}
					else
					{
						search_feature2 = temp_searchfeature;
					}
				}
				search_feature2.Elements(ns + "Option").Remove();
				search_feature2.Add(ptTargetFeature);
			} // end of lock
		}
		/// <summary>
		/// Wraps the single name in a one-element path.
		/// </summary>
		public void SetSelectedOption(string feature, string option)
		{
			JsonValue feature_level1 = new JsonValue(json_t.Array);
			feature_level1.push(feature);
			SetSelectedOption(feature_level1, option);
		}

		/// <summary>
		/// Returns the names of the direct Option children in the capabilities, in document order.
		/// </summary>
		public string[] GetAllOptions(string feature)
		{
			XElement ptFeature;
			string[] aret;
			lock (_lock)
			{
				ptFeature = FindFeature(cap, ns + "Feature", feature);
				if (ptFeature == null)
				{
					throw new PrintTicketException("Print ticket does not contain the feature " + feature + "!");
				}
				aret = ptFeature.Elements(ns + "Option").Select(_pt_feature => _pt_feature.Attribute("name").Value).ToArray();
			}
			return aret;
		}
		/// <summary>
		/// Returns the live capability elements, not copies, so editing them changes cap.
		/// </summary>
		public XElement[] GetAllOptionsXElement(string feature)
		{
			XElement ptFeature;
			XElement[] aret;
			lock (_lock)
			{
				ptFeature = FindFeature(cap, ns + "Feature", feature);
				if (ptFeature == null)
				{
					throw new PrintTicketException("Print ticket does not contain the feature " + feature + "!");
				}
				aret = ptFeature.Elements(ns + "Option").Select(_pt_feature => _pt_feature).ToArray();
			}
			return aret;
		}

		/// <summary>
		/// Throws PrintTicketException when the ticket has no ParameterInit of that name; doloadext
		/// relies on this.
		/// </summary>
		public string GetParameterValue(string name)
		{
			XElement ptFeature;
			string sret;

			lock (_lock)
			{
				ptFeature = FindFeature(_printTicket, ns + "ParameterInit", name);
				if (ptFeature == null)
				{
					throw new PrintTicketException("Print ticket does not contain the parameter " + name + "!");
				}
				sret = ptFeature.Element(ns + "Value").Value;
			}
			return sret;
		}
		/// <summary>
		/// Updates an existing ParameterInit in place; otherwise it creates one, typed from the
		/// matching ParameterDef.
		/// </summary>
		public void SetParameterValue(string name, string value)
		{
			lock (_lock)
			{
				XElement ptFeature = FindFeature(_printTicket, ns + "ParameterInit", name);
				if (ptFeature != null)
				{
					ptFeature.Element(ns + "Value").Value = value;
				}
				else
				{
					XElement optFeature = FindFeature(cap, ns + "ParameterDef", name);
					// The default applies when the capabilities have no definition for the name.
					string string_type = "xsd:string";
					if (optFeature != null)
					{
						// Otherwise the type is read from the definition's psf:DataType Property.
						string_type = FindFeature(optFeature, ns + "Property", "psf:DataType").Element(ns + "Value").Value;
					}

					ptFeature = new XElement(ns + "ParameterInit");
					ptFeature.SetAttributeValue("name", name);
					XElement ptnewFeatureValue = new XElement(ns + "Value");
					// The type attribute is qualified with ns_ss.
					ptnewFeatureValue.SetAttributeValue(ns_ss + "type", string_type);
					ptnewFeatureValue.Value = value;
					ptFeature.Add(ptnewFeatureValue);
					_printTicket.Add(ptFeature);
				}
			} // end of lock
		}
		/// <summary>
		/// Changes stay in memory until Commit encodes them into "__extra"; this does not take
		/// _lock.
		/// </summary>
		public void SetExtraSetting(string key, string val)
		{
			extra[key] = val;
		}

		public string GetExtraSetting(string key)
		{
			return (string)extra[key];
		}

		/// <summary>
		/// Searches the whole ticket, so a Property inside any feature or option can match, and
		/// more than one match throws.
		/// </summary>
		public string GetProperty(string name)
		{
			XElement ptFeature;
			string sret;
			lock (_lock)
			{
				ptFeature = FindFeature(_printTicket, ns + "Property", name);
				if (ptFeature == null)
				{
					throw new PrintTicketException("Print ticket does not contain the parameter " + name + "!");
				}
				sret = ptFeature.Element(ns + "Value").Value;
			}
			return sret;
		}
		#endregion
	}
}
