/*
 * Reads, creates, deletes and recycles SharePoint lists, reads and adds list fields, inspects a
 * list's default view and reports site storage usage, all through the shared Context. Most methods
 * check IsAuthenticated, queue loads or changes, send them with ExecuteQuery and return the
 * result, or null or false after CustomFileException when something throws. The field-creating
 * methods first call GetListField on the same Context and add a field only when none has that
 * display title. CreateList and DeleteList always replace Context afterwards with one from
 * GetSharePointContext, and so does RecycleList. CreateList(siteUrl, listName) throws instead of
 * returning null when HasErrors is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;

using Microsoft.SharePoint.Client;

using SollaRo.CommonServicesReference;

namespace SharePointCrudLibrary
{
    public partial class SharePointCrud
    {
        #region Public Methods

        /// <summary>
        /// Method for getting all lists
        /// </summary>
        /// <returns>All lists</returns>
        public IEnumerable<List> GetLists()
        {
            if (IsAuthenticated == true)
            {
                try
                {
                    ClientContext _clientContext = Context;
                    {
                        Web _web = _clientContext.Web;
                        ListCollection lists = _web.Lists;
                        _clientContext.Load(lists);
                        _clientContext.ExecuteQuery();
                        this.LogMessage("Lists successfully retrieved!");
                        // The loaded ListCollection is returned as an IEnumerable<List>, so the
                        // caller can enumerate it without another round trip.
                        return lists;
                    }
                }
                catch (Exception ex)
                {
                    this.CustomFileException(ex);
                    return null;
                }
            }

            this.NotAuthenticatedException();
            return null;
        }

        /// <summary>
        /// Method for getting a specific list using the list guid
        /// </summary>
        /// <param name="listGuid">The Guid of the List to retrieve</param>
        /// <returns>The retrieved list as a List Object</returns>
        public List GetList(Guid listGuid)
        {
            if (IsAuthenticated == true)
            {
                try
                {
                    ClientContext _clientContext = Context;
                    {
                        Web _web = _clientContext.Web;
                        // GetById only builds a reference. An ID that matches no list is reported
                        // by the server during ExecuteQuery and becomes null through the catch.
                        List list = _web.Lists.GetById(listGuid);
                        _clientContext.Load(list);
                        _clientContext.ExecuteQuery();            
                        this.LogMessage("List successfully retrieved!");
                        return list;
                    }
                }
                catch (Exception ex)
                {
                    this.CustomFileException(ex);
                    return null;
                }
            }

            this.NotAuthenticatedException();
            return null;
        }

        /// <summary>
        /// Method for getting a specific list using the list url
        /// </summary>
        /// <param name="listUrl">The URL of the list to retrieve</param>
        /// <returns>The retrieved list as a List Object</returns>
        public List GetList(string listUrl)
        {
            if (IsAuthenticated == true)
            {
                try
                {
                    ClientContext _clientContext = Context;
                    {
                        Web _web = _clientContext.Web;
                        List _list = null;

                        // With UseOnPrem, the list is found by title, taken as the last segment of
                        // the URL: "/sites/a/Lists/Orders" gives "Orders". That works only when
                        // the list's title equals that segment. Otherwise Web.GetList resolves the
                        // server-relative URL itself.
                        if (UseOnPrem == true)
                        {
                            string _listTitle = Path.GetFileName(listUrl);
                            _list = _web.Lists.GetByTitle(_listTitle);
                        }
                        else
                        {
                            _list = _web.GetList(listUrl);
                        }

                        _clientContext.Load(_list);
                        _clientContext.ExecuteQuery();

                        this.LogMessage("List successfully retrieved!");
                        return _list;
                    }
                }
                catch (Exception ex)
                {
                    this.CustomFileException(ex);
                    return null;
                }
            }

            this.NotAuthenticatedException();
            return null;
        }

        /// <summary>
        /// Method for getting a specific list using the list name/title
        /// </summary>
        /// <param name="listName">The title of the list to retrieve</param>
        /// <returns>The retrieved list as a List Object</returns>
        public List GetListByName(string listName)
        {
            if (IsAuthenticated == true)
            {
                try
                {
                    ClientContext _clientContext = Context;
                    {
                        Web _web = _clientContext.Web;
                        // The title is matched on the server, so a title that matches no list is
                        // reported during ExecuteQuery and the caller gets null.
                        List list = _web.Lists.GetByTitle(listName);
                        _clientContext.Load(list);
                        _clientContext.ExecuteQuery();
                        this.LogMessage("List successfully retrieved!");
                        return list;
                    }
                }
                catch (Exception ex)
                {
                    this.CustomFileException(ex);
                    return null;
                }
            }

            this.NotAuthenticatedException();
            return null;
        }

        #region Create SharePoint Lists

        /// <summary>
        /// Method for creating a new list
        /// </summary>
        /// <param name="listCreateParameters">Parameters for list creation as List Creation Information</param>
        /// <returns>The created list as a List object</returns>
        public List CreateList(ListCreationInformation listCreateParameters)
        {
            if (IsAuthenticated == true)
            {
                try
                {
                    ClientContext _clientContext = Context;
                    {
                        Web _web = _clientContext.Web;
                        ListCollection _lists = _web.Lists;
                        // Lists.Add queues the creation from the given title, template and
                        // description. The list is created and loaded in the same ExecuteQuery.
                        List _newList = _lists.Add(listCreateParameters);
                        _clientContext.Load(_newList);
                        _clientContext.ExecuteQuery();

                        // A fresh context is built for later calls.
                        Context = GetSharePointContext();
                        this.LogMessage("Lists successfully created!");
                        // The returned list was loaded through the context that Context referred
                        // to before the line above.
                        return _newList;
                    }
                }
                catch (Exception ex)
                {
                    this.CustomFileException(ex);
                    return null;
                }
            }

            this.NotAuthenticatedException();
            return null;
        }

        /// <summary>
        /// Method for creating a new list
        /// </summary>
        /// <param name="siteUrl">The Absolute URL of the List's Parent Site/Web</param>
        /// <param name="listName">The new List's Name</param>
        /// <returns>List</returns>
        public List CreateList(string siteUrl, string listName)
        {
            // Starts as null. That is also what the caller gets when IsAuthenticated is false,
            // because that path neither calls NotAuthenticatedException nor throws.
            List _list = null;

            // Nothing is attempted when HasErrors is already set on entry. The check at the end
            // then throws.
            if (HasErrors == false)
            {
                if (IsAuthenticated == true)
                {
                    Uri _baseUri = new Uri(siteUrl);
                    string _listUrl = siteUrl.Replace(_baseUri.GetLeftPart(UriPartial.Authority), string.Empty) + "/Lists/" + listName;

                    try
                    {
                        // The list is looked up by URL first, so an existing list is reused. Only
                        // a null result leads to creation.
                        _list = GetList(_listUrl);

                        if (_list == null)
                        {
                            // A new list gets the CustomGrid template, the list name as its title
                            // and a description built from that name.
                            ListCreationInformation _listCreation = new ListCreationInformation
                            {
                                Title = listName,
                                Description = "List of imported " + listName,
                                TemplateType = (int)ListTemplateType.CustomGrid
                            };

                            _list = CreateList(_listCreation);
                        }
                    }
                    catch (Exception ex)
                    {
                        throw ex;
                    }
                }
            }

            // HasErrors can be set during the lookup or creation above. In that case the caller
            // gets an exception carrying Message instead of a list.
            if (HasErrors == true)
            {
                throw new Exception("Can't create SP List. Error: " + this.Message);
            }

            return _list;
        }

        #endregion

        #region Delete SharePoint Lists

        /// <summary>
        /// Method for deleting a list
        /// </summary>
        /// <param name="listGuid">The Guid of the List to Delete</param>
        /// <returns>List</returns>
        public bool DeleteList(Guid listGuid)
        {
            if (IsAuthenticated == true)
            {
                try
                {
                    ClientContext _clientContext = Context;
                    {
                        Web _web = _clientContext.Web;
                        // The list is loaded and deleted in the same batch, so an unknown ID fails
                        // at ExecuteQuery and returns false through the catch. DeleteObject
                        // removes the list outright, unlike RecycleList.
                        List _list = _web.Lists.GetById(listGuid);
                        _clientContext.Load(_list);
                        _list.DeleteObject();
                        _clientContext.ExecuteQuery();

                        // Later calls through Context use this new instance. Objects loaded
                        // before, including any list the caller still holds, stay bound to the old
                        // one.
                        Context = GetSharePointContext();
                        this.LogMessage("List successfully deleted!");
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    this.CustomFileException(ex);
                    return false;
                }
            }

            this.NotAuthenticatedException();
            return false;
        }

        /// <summary>
        /// Method for recycling a list
        /// </summary>
        /// <param name="listGuid">The Guid of the List to Recycle</param>
        /// <returns>List</returns>
        public bool RecycleList(Guid listGuid)
        {
            if (IsAuthenticated == true)
            {
                try
                {
                    ClientContext _clientContext = Context;
                    {
                        Web _web = _clientContext.Web;
                        List _list = _web.Lists.GetById(listGuid);
                        _clientContext.Load(_list);
                        // Recycle sends the list to the recycle bin instead of deleting it
                        // outright. The load queued above travels in the same ExecuteQuery.
                        _list.Recycle();
                        _clientContext.ExecuteQuery();

                        // As in DeleteList, Context is replaced, so objects loaded earlier stay
                        // bound to the old context.
                        Context = GetSharePointContext();
                        this.LogMessage("List successfully recycled!");
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    this.CustomFileException(ex);
                    return false;
                }
            }

            this.NotAuthenticatedException();
            return false;
        }

        #endregion

        #region List Fields

        /// <summary>
        /// Method for getting list fields/columns
        /// </summary>
        /// <param name="listName">The List's Name</param>
        /// <returns>FieldCollection</returns>
        public FieldCollection GetListFields(string listName)
        {
            if (IsAuthenticated == true)
            {
                try
                {
                    ClientContext _clientContext = Context;
                    {
                        Web _web = _clientContext.Web;
                        List _list = _web.Lists.GetByTitle(listName);

                        // Only the Fields collection is loaded, not the list itself. A title that
                        // matches no list fails at ExecuteQuery and yields null.
                        _clientContext.Load(_list.Fields);
                        _clientContext.ExecuteQuery();

                        this.LogMessage("List columns successfully retrieved!");
                        return _list.Fields;
                    }
                }
                catch (Exception ex)
                {
                    this.CustomFileException(ex);
                    return null;
                }
            }

            this.NotAuthenticatedException();
            return null;
        }

        /// <summary>
        /// Method for getting a specific list field
        /// </summary>
        /// <param name="listName">The List's Name</param>
        /// <param name="fieldName">The Field's Name</param>
        /// <returns>Field</returns>
        public Field GetListField(string listName, string fieldName)
        {
            if (IsAuthenticated == true)
            {
                try
                {
                    ClientContext _clientContext = Context;
                    {
                        Web _web = _clientContext.Web;
                        List _list = _web.Lists.GetByTitle(listName);

                        _clientContext.Load(_list.Fields);
                        _clientContext.ExecuteQuery();

                        FieldCollection _fields = _list.Fields;
                        // Fields are compared by Title with case-sensitive equality, and the first
                        // match wins. When none matches, a message is logged and null is returned
                        // without CustomFileException. CreateListField and the lookup and
                        // hyperlink variants treat that null as meaning the field is absent.
                        foreach (Field field in _fields)
                        {
                            if (field.Title == fieldName)
                            {
                                this.LogMessage("List field successfully retrieved!");
                                return field;
                            }
                        }

                        this.LogMessage("List field not found!");
                        return null;
                    }
                }
                catch (Exception ex)
                {
                    this.CustomFileException(ex);
                    return null;
                }
            }

            this.NotAuthenticatedException();
            return null;
        }

        /// <summary>
        /// Method for getting a specific list field by it's static name
        /// </summary>
        /// <param name="listName">The List's Name</param>
        /// <param name="fieldName">The Field's Static Name</param>
        /// <returns>Field</returns>
        public Field GetListFieldByStaticName(string listName, string fieldName)
        {
            if (IsAuthenticated == true)
            {
                try
                {
                    ClientContext _clientContext = Context;
                    {
                        Web _web = _clientContext.Web;
                        List _list = _web.Lists.GetByTitle(listName);

                        _clientContext.Load(_list.Fields);
                        _clientContext.ExecuteQuery();

                        FieldCollection _fields = _list.Fields;

                        foreach (Field field in _fields)
                        {
                            // Same search as GetListField but on StaticName, which need not equal
                            // the title. For example, the lookup and hyperlink fields created
                            // below are given StaticName values ending in "Lookup" or "Link".
                            if (field.StaticName == fieldName)
                            {
                                this.LogMessage("List field successfully retrieved!");
                                return field;
                            }
                        }

                        this.LogMessage("List field not found!");
                        return null;
                    }
                }
                catch (Exception ex)
                {
                    this.CustomFileException(ex);
                    return null;
                }
            }

            this.NotAuthenticatedException();
            return null;
        }

        /// <summary>
        /// Method for creating a new list field
        /// </summary>
        /// <param name="listName">The List's Name</param>
        /// <param name="fieldName">The new Field's Name</param>
        /// <param name="dataType">The Data Type of the new Field</param>
        /// <returns>Field</returns>
        public Field CreateListField(string listName, string fieldName, string dataType = "Text", bool hidden = false)
        {
            if (IsAuthenticated == true)
            {
                try
                {
                    // A field whose display title already exists is returned as it is, without
                    // comparing its type or hidden state with the arguments.
                    Field _field = this.GetListField(listName, fieldName);

                    // Only when no field has that title is the list fetched through Context and
                    // the new field added.
                    if (_field == null)
                    {
                        ClientContext _clientContext = Context;
                        {
                            Web _web = _clientContext.Web;
                            List _list = _web.Lists.GetByTitle(listName);

                            _clientContext.Load(_list.Fields);

                            if (hidden == false)
                            {
                                // The internal name is the display name without spaces, e.g. "Due
                                // Date" becomes "DueDate"; the name is escaped for the XML, the type
                                // is inserted as it is.
                                _field = _list.Fields.AddFieldAsXml("<Field DisplayName='" + SecurityElement.Escape(fieldName) + "' Name='" + SecurityElement.Escape(fieldName.Replace(" ", string.Empty)) + "' Type='" + dataType + "' />", true, AddFieldOptions.AddFieldInternalNameHint);
                            }
                            else
                            {
                                // The hidden variant writes the same XML with Hidden="TRUE" added.
                                _field = _list.Fields.AddFieldAsXml("<Field DisplayName='" + SecurityElement.Escape(fieldName) + "' Name='" + SecurityElement.Escape(fieldName.Replace(" ", string.Empty)) + "' Type='" + dataType + "' Hidden=\"TRUE\" />", true, AddFieldOptions.AddFieldInternalNameHint);
                            }

                            // The field addition, the list update and the field load all go out in
                            // one ExecuteQuery. The true argument to AddFieldAsXml also adds the
                            // field to the list's default view.
                            _list.Update();
                            _clientContext.Load(_field);
                            _clientContext.ExecuteQuery();

                            return _field;
                        }
                    }

                    // Reached when a field with this title already existed, so nothing is sent to
                    // the server.
                    return _field;
                }
                catch (Exception ex)
                {
                    this.CustomFileException(ex);
                    return null;
                }
            }

            this.NotAuthenticatedException();
            return null;
        }

        /// <summary>
        /// Method for creating a new list field of type Lookup
        /// </summary>
        /// <param name="listName">The List's Name</param>
        /// <param name="fieldName">The new Field's Name</param>
        /// <param name="lookupListId">The Lookup List Guid</param>
        /// <param name="fieldToDisplayFromLookupList">The field from the Lookup List to be displayed</param>
        /// <returns>Field</returns>
        public Field CreateListFieldLookup(string listName, string fieldName, Guid lookupListId, string fieldToDisplayFromLookupList)
        {
            if (IsAuthenticated == true)
            {
                try
                {
                    Field _field = this.GetListField(listName, fieldName);

                    if (_field == null)
                    {
                        ClientContext _clientContext = Context;
                        {
                            Web _web = _clientContext.Web;
                            List _list = _web.Lists.GetByTitle(listName);

                            _clientContext.Load(_list.Fields);

                            // Get the list which should be used for the lookup field
                            string _lookupList = "{{" + lookupListId + "}}";
                            // Spaces are removed to form the internal name, as in CreateListField.
                            string _fieldName = fieldName.Replace(" ", string.Empty);

                            // Create field XML
                            StringBuilder _fieldXml = new StringBuilder();
                            _fieldXml.AppendFormat(String.Format("<Field Type='Lookup' DisplayName='{0}' Name='{1}' ", SecurityElement.Escape(fieldName), SecurityElement.Escape(_fieldName)));
                            // Each piece is formatted twice, first by String.Format and then by
                            // AppendFormat, so doubled braces collapse once. The GUID wrapped as
                            // "{{guid}}" therefore ends up as List='{guid}' in the XML.
                            _fieldXml.AppendFormat(String.Format("Required='FALSE' EnforceUniqueValues='FALSE' List='{0}' ", _lookupList));
                            _fieldXml.AppendFormat(String.Format("ShowField='{0}' UnlimitedLengthInDocumentLibrary='FALSE' RelationshipDeleteBehavior='None' ", fieldToDisplayFromLookupList));
                            // Worked example: fieldName "Customer Name" gives DisplayName
                            // "Customer Name", Name "CustomerName" and StaticName
                            // "CustomerNameLookup". ShowField names the field of the lookup list
                            // whose value is displayed.
                            _fieldXml.AppendFormat(String.Format("StaticName='{0}Lookup' />", SecurityElement.Escape(_fieldName)));

                            // As with plain fields, the add, update and load share one
                            // ExecuteQuery, and the field is added to the default view.
                            _field = _list.Fields.AddFieldAsXml(_fieldXml.ToString(), true, AddFieldOptions.AddFieldInternalNameHint);
                            _list.Update();
                            _clientContext.Load(_field);
                            _clientContext.ExecuteQuery();

                            return _field;
                        }
                    }

                    return _field;
                }
                catch (Exception ex)
                {
                    this.CustomFileException(ex);
                    return null;
                }
            }

            this.NotAuthenticatedException();
            return null;
        }

        /// <summary>
        /// Method for creating a new list field of type hyperlink
        /// </summary>
        /// <param name="listName">The List's Name</param>
        /// <param name="fieldName">The new Field's Name</param>
        /// <returns>Field</returns>
        public Field CreateListFieldHyperlink(string listName, string fieldName)
        {
            if (IsAuthenticated == true)
            {
                try
                {
                    Field _field = this.GetListField(listName, fieldName);

                    if (_field == null)
                    {
                        ClientContext _clientContext = Context;
                        {
                            Web _web = _clientContext.Web;
                            List _list = _web.Lists.GetByTitle(listName);

                            _clientContext.Load(_list.Fields);

                            string _fieldName = fieldName.Replace(" ", string.Empty);

                            // Create field XML
                            StringBuilder _fieldXml = new StringBuilder();
                            // The XML uses Type='URL' with Format='Hyperlink', so values are shown
                            // as links. For example, "Home Page" gives Name "HomePage" and
                            // StaticName "HomePageLink".
                            _fieldXml.AppendFormat("<Field Type='URL' DisplayName='" + SecurityElement.Escape(fieldName) + "' Name='" + SecurityElement.Escape(_fieldName) + "' ");
                            _fieldXml.AppendFormat("Required='FALSE' EnforceUniqueValues='FALSE' Format='Hyperlink' ");
                            _fieldXml.AppendFormat("StaticName='" + SecurityElement.Escape(_fieldName) + "Link' />");

                            _field = _list.Fields.AddFieldAsXml(_fieldXml.ToString(), true, AddFieldOptions.AddFieldInternalNameHint);
                            _list.Update();
                            _clientContext.Load(_field);
                            _clientContext.ExecuteQuery();

                            return _field;
                        }
                    }

                    return _field;
                }
                catch (Exception ex)
                {
                    this.CustomFileException(ex);
                    return null;
                }
            }

            this.NotAuthenticatedException();
            return null;
        }

        #endregion

        #region List Views

        /// <summary>
        /// Method for getting list default view fields
        /// </summary>
        /// <param name="listName">The List's Name</param>
        /// <returns>FieldCollection</returns>
        public ViewFieldCollection GetDefaultViewFields(string listName)
        {
            if (IsAuthenticated == true)
            {
                try
                {
                    ClientContext _clientContext = Context;
                    {
                        Web _web = _clientContext.Web;
                        List _list = _web.Lists.GetByTitle(listName);

                        // The list load and the load of its default view's fields share one
                        // ExecuteQuery, since DefaultView is reached from the same list reference.
                        _clientContext.Load(_list);
                        ViewFieldCollection _viewFields = _list.DefaultView.ViewFields;
                        _clientContext.Load(_viewFields);
                        _clientContext.ExecuteQuery();

                        this.LogMessage("View fields successfully retrieved!");
                        return _viewFields;
                    }
                }
                catch (Exception ex)
                {
                    this.CustomFileException(ex);
                    return null;
                }
            }

            this.NotAuthenticatedException();
            return null;
        }

        /// <summary>
        /// Method for checking if the default view for the list contains a field
        /// </summary>
        /// <param name="listName">The List's Name</param>
        /// <param name="fieldName">The List Field's Name</param>
        /// <returns>True if field exists otherwise false</returns>
        public bool DefaultViewContainsField(string listName, string fieldName)
        {
            if (IsAuthenticated == true)
            {
                try
                {
                    ClientContext _clientContext = Context;
                    {
                        // GetDefaultViewFields uses the shared context too; it returns null
                        // on failure, which then fails here and is caught below.
                        ViewFieldCollection _viewFields = GetDefaultViewFields(listName);
                        // The given name is compared for exact equality with the field names
                        // loaded into the view field collection.
                        if (_viewFields.Contains(fieldName))
                        {
                            return true;
                        }
                        else
                        {
                            return false;
                        }
                    }
                }
                catch (Exception ex)
                {
                    this.CustomFileException(ex);
                    return false;
                }
            }

            this.NotAuthenticatedException();
            return false;
        }

        #endregion

        #region Usage Stats

        /// <summary>
        /// Method for getting the current collection's/site's usage
        /// </summary>
        /// <returns>Dictionary containing the stats</returns>
        public Dictionary<string, double> GetSiteUsage()
        {
            if (IsAuthenticated == true)
            {
                try
                {
                    ClientContext _clientContext = Context;
                    {
                        // Only the site collection's Usage property is requested, through the
                        // lambda selector.
                        _clientContext.Load(_clientContext.Site, s => s.Usage);
                        _clientContext.ExecuteQuery();
                        UsageInfo _usage = _clientContext.Site.Usage;

                        // Worked example: a Storage of 524288000 bytes gives 500 MB, and a
                        // StoragePercentageUsed of 0.05 becomes 5. The total is then 500 * 100 / 5
                        // = 10000 MB. The code treats Storage as bytes and StoragePercentageUsed
                        // as a fraction.
                        float _storageInMb = _usage.Storage / 1024f / 1024f;
                        double _storagePercentageUsed = _usage.StoragePercentageUsed * 100;
                        double _totalStorage = _storageInMb * 100f / _storagePercentageUsed;

                        // The dictionary always holds exactly these three keys, with sizes in
                        // megabytes and the percentage already scaled by 100.
                        Dictionary<string, double> _retUsage = new Dictionary<string, double>();
                        _retUsage.Add("StorageUsed", _storageInMb);
                        _retUsage.Add("PercentageUsed", _storagePercentageUsed);
                        _retUsage.Add("TotalStorage", _totalStorage);

                        this.LogMessage("Current site usage successfully retrieved!");
                        return _retUsage;
                    }
                }
                catch (Exception ex)
                {
                    this.CustomFileException(ex);
                    return null;
                }
            }

            this.NotAuthenticatedException();
            return null;
        }

        #endregion

        #endregion
    }
}
