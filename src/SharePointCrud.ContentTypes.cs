/*
 * Reads field and content type definitions from the SharePoint site behind the shared Context.
 * Each method has the same shape. When IsAuthenticated is false it calls NotAuthenticatedException
 * and returns null. Otherwise it queues a load on the shared context, sends it in one ExecuteQuery
 * round trip, logs success and returns the loaded object. Any exception, including a server error
 * raised during ExecuteQuery, goes to CustomFileException and the method returns null. None of
 * these methods change server data or replace Context.
 */
using System;
using System.Collections.Generic;

using Microsoft.SharePoint.Client;

namespace SharePointCrudLibrary
{
    public partial class SharePointCrud
    {
        #region Public Methods

        /// <summary>
        /// Method for getting a document library's column/field/metadata
        /// </summary>
        /// <param name="columnName">Column name as in SharePoint</param>
        /// <returns></returns>
        public Field GetColumn(string columnName)
        {
            if (IsAuthenticated == true)
            {
                try
                {
                    // The braces below only open a scope. The shared Context is not disposed when
                    // the scope closes, so it stays usable for later calls.
                    ClientContext _clientContext = Context;
                    {
                        Web _web = _clientContext.Web;
                        // The column is looked up by display title in the web's own Fields
                        // collection, not in a list's. A title that matches nothing is reported by
                        // the server during ExecuteQuery and ends in the catch, so the caller gets
                        // null.
                        Field _field = _web.Fields.GetByTitle(columnName);

                        _clientContext.Load(_field);
                        _clientContext.ExecuteQuery();

                        this.LogMessage("Column successfully retrieved!");

                        return _field;
                    }
                }
                catch (Exception ex)
                {
                    this.CustomFileException(ex);
                    return null;
                }
            }

            // Reached only when IsAuthenticated is false, and nothing is sent to the server on
            // this path.
            this.NotAuthenticatedException();
            return null;
        }

        #endregion

        #region Document Content Types

        /// <summary>
        /// Retrieve the current web's content types
        /// </summary>
        /// <param name="typeDescription">Description of the content type to retrieve</param>
        /// <returns>The specified content type</returns>
        public ContentType GetContentType(string typeDescription)
        {
            if (IsAuthenticated == true)
            {
                try
                {
                    ClientContext _clientContext = Context;
                    {
                        Web _web = _clientContext.Web;
                        ContentTypeCollection _currentContentTypes = _web.ContentTypes;

                        _clientContext.Load(_currentContentTypes);
                        _clientContext.ExecuteQuery();

                        // Description is compared with the ordinal, case-sensitive equality of ==.
                        // The first match in the collection's order wins, so duplicate
                        // descriptions always resolve to the earliest one.
                        foreach (ContentType currentContentType in _currentContentTypes)
                        {
                            if (currentContentType.Description == typeDescription)
                            {
                                this.LogMessage("Content Type successfully retrieved!");
                                return currentContentType;
                            }
                        }

                        // Reached only when no content type matched. The caller sees null both
                        // here and after an exception, so null alone does not tell the two cases
                        // apart.
                        this.ContentTypeNotFoundException();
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
        /// Retrieve the current web's content types
        /// </summary>
        /// <param name="typeName">The name of the content type to retrieve</param>
        /// <returns>The specified content type</returns>
        public ContentType GetContentTypeByName(string typeName)
        {
            if (IsAuthenticated == true)
            {
                try
                {
                    ClientContext _clientContext = Context;
                    {
                        var _web = _clientContext.Web;
                        ContentTypeCollection _currentContentTypes = _web.ContentTypes;

                        _clientContext.Load(_currentContentTypes);
                        _clientContext.ExecuteQuery();

                        foreach (ContentType currentContentType in _currentContentTypes)
                        {
                            // Same search as GetContentType, but on Name. With duplicate names,
                            // only the first one in the collection's order is returned.
                            if (currentContentType.Name == typeName)
                            {
                                this.LogMessage("Content Type successfully retrieved!");
                                return currentContentType;
                            }
                        }

                        this.ContentTypeNotFoundException();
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
        /// Retrieve all the current web's content types
        /// </summary>
        /// <returns>All the current web's content types</returns>
        public IEnumerable<ContentType> GetContentTypes()
        {
            if (IsAuthenticated == true)
            {
                try
                {
                    ClientContext _clientContext = Context;
                    {
                        Web _web = _clientContext.Web;
                        ContentTypeCollection _contentTypes = _web.ContentTypes;

                        _clientContext.Load(_contentTypes);
                        _clientContext.ExecuteQuery();

                        this.LogMessage("Content Types successfully retrieved!");
                        // Only the loaded properties of the collection are readable.
                        return _contentTypes;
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
        /// Retrieve all the current list's content types
        /// </summary>
        /// <param name="listName">The name of the List</param>
        /// <returns>All the current list's content types</returns>
        public IEnumerable<ContentType> GetListContentTypes(string listName)
        {
            if (IsAuthenticated == true)
            {
                try
                {
                    ClientContext _clientContext = Context;
                    {
                        // The list is addressed by title inside a single query chain. A list that
                        // does not exist is only detected when ExecuteQuery runs, and then yields
                        // null through the catch.
                        ContentTypeCollection _contentTypes = _clientContext.Web.Lists.GetByTitle(listName).ContentTypes;

                        _clientContext.Load(_contentTypes);
                        _clientContext.ExecuteQuery();

                        this.LogMessage("Content Types successfully retrieved!");
                        // The loaded collection is handed out as IEnumerable<ContentType>. The
                        // caller iterates it locally without another round trip, and it stays
                        // bound to the context that loaded it.
                        return _contentTypes;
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
    }
}
