using System;
using Microsoft.WindowsAzure;
using Microsoft.WindowsAzure.StorageClient;
using System.Collections.ObjectModel;
using System.Data.Services.Common;
using System.Data.Services.Client;
 
namespace SellaDor.StorageClientExtensions
{
    /// <summary>
    ///   A extended class for performing data operations against the Azure Table storage service.
    /// </summary>
    /// <remarks>
    ///   The <see cref="XTableServiceContext" /> wraps a <see cref="TableServiceContext" /> and is
    ///   primarily used for creating <see cref="XTableServiceQuery{T}" /> objects in joins.
    /// </remarks> 
    /// <example>
    /// <code>
    ///   // CloudStorageAccount class can be found in Microsoft.WindowsAzure.StorageClient.dll
    ///   CloudStorageAccount account = CloudStorageAccount.DevelopmentStorageAccount;
    /// 
    ///   // create the table client
    ///   XTableServiceContext context = new XTableServiceContext(baseAddress: account.TableEndpoint.AbsolutePath, 
    ///                                                           credientals: account.Credentials);
    /// </code>
    /// </example> 
    /// <seealso cref="TableServiceContext" />
    /// <seealso cref="XTableServiceQuery{T}" />
    public class XTableServiceContext
    {
        private TableServiceContext baseContext;
        private ContinuationToken continuationToken;

        /// <summary>
        /// Joining option for this context.
        /// </summary>
        private JoinOption joinOption;

        /// <summary>
        /// Initializes a new instance of the <see cref="XTableServiceContext" /> class.
        /// </summary>
        /// <param name="baseAddress">The base address.</param>
        /// <param name="credientals">The credientals.</param>
        /// <exception cref="InvalidOperationException">The base address is not well formed.</exception>
        /// <seealso cref="TableServiceContext" />
        public XTableServiceContext(string baseAddress, StorageCredentials credientals)
        {
            this.baseContext = new TableServiceContext(baseAddress, credientals);
            this.JoinOption = JoinOption.UniqueInnerEntities;
        }

        /// <summary>
        ///   Creates a new XTableServiceQuery for the specified context.
        /// </summary>
        /// <typeparam name="T">The element type of the generated query.</typeparam>
        /// <param name="entitySetName">Name of the entity set.</param>
        /// <returns>A new XTableServiceQuery for the specified context.</returns>
        /// <seealso cref="XTableServiceQuery{T}" />
        public XTableServiceQuery<T> CreateQuery<T>(string entitySetName)
        {
            return new XTableServiceQuery<T>(this.baseContext, entitySetName, JoinOption);
        }

        // Summary:
        //     Tracks a new object for inserting into the table.
        //
        // Parameters:
        //   entitySetName:
        //     The name of the entity set to which to add the object.
        //
        //   entity:
        //     The object to insert.
        public void AddObject(string entitySetName, object entity)
        {
            this.baseContext.AddObject(entitySetName, entity);
        }

        
        //
        // Summary:
        //     Tracks an existing object as being unchanged.
        //
        // Parameters:
        //   entitySetName:
        //     The name of the entity set to which to attach the object.
        //
        //   entity:
        //     The object to attach.
        public void AttachTo(string entitySetName, object entity)
        {
            this.baseContext.AttachTo(entitySetName, entity);
        }

        
        //
        // Summary:
        //     Tracks an existing object as being unchanged.
        //
        // Parameters:
        //   entitySetName:
        //     The name of the entity set to which to attach the object.
        //
        //   entity:
        //     The object to attach.
        //
        //   etag:
        //     Value of ETag header.
        public void AttachTo(string entitySetName, object entity, string etag)
        {
            this.baseContext.AttachTo(entitySetName, entity, etag);
        }

       
        //
        // Summary:
        //     Stops tracking the object in the context.
        //
        // Parameters:
        //   entity:
        //     The object to detach.
        //
        // Exceptions:
        //   System.ArgumentNullException:
        //     entity parameter is null.
        //
        //   System.InvalidOperationException:
        //     The specified object is not present in the context or it was already detached
        //     from the context.
        public void Detach(object entity)
        {
            this.baseContext.Detach(entity);
        }

       
        //
        // Summary:
        //     Sends the changes saved in this service context instance to the data service.
        //
        // Returns:
        //     The results of the service operation.
        public DataServiceResponse SaveChanges()
        {
            return this.baseContext.SaveChanges();
        }

        //
        // Summary:
        //     Retry sending the changes saved in this instance to the data service.
        //
        // Returns:
        //     The results of the service operation.
        public DataServiceResponse SaveChangesWithRetries()
        {
            return this.baseContext.SaveChangesWithRetries();
        }

        //
        // Parameters:
        //   options:
        //     Options that control how the changes are sent to the data service.
        //
        // Returns:
        //     The results of the service operation.
        public DataServiceResponse SaveChangesWithRetries(SaveChangesOptions options)
        {
            return this.baseContext.SaveChangesWithRetries(options);
        }

        //
        // Summary:
        //     Marks an existing object to be updated.
        //
        // Parameters:
        //   entity:
        //     The object to update.
        public void UpdateObject(object entity)
        {
            this.baseContext.UpdateObject(entity);
        }

        //
        // Summary:
        //     Marks an existing object to be deleted.
        //
        // Parameters:
        //   entity:
        //     The object to delete.
        public void DeleteObject(object entity)
        {
            this.baseContext.DeleteObject(entity);
        }

        /// <summary>
        /// Occurs when [reading entity].
        /// </summary>
        public event EventHandler<ReadingWritingEntityEventArgs> ReadingEntity
        {
            add { baseContext.ReadingEntity += value; }
            remove { baseContext.ReadingEntity -= value; }
        }

        /// <summary>
        /// Occurs when [sending request].
        /// </summary>
        public event EventHandler<SendingRequestEventArgs> SendingRequest
        {
            add { baseContext.SendingRequest += value; }
            remove { baseContext.SendingRequest -= value; }
        }

        // Summary:
        //     Gets the collection of EntityDescriptor instances that are being tracked by
        //     this DataServiceContext instance.
        public ReadOnlyCollection<EntityDescriptor> Entities
        {
            get
            {
                return baseContext.Entities;
            }
        }

        // Summary:
        //     Specifies how the engine should resolve conflicting entities, that are results
        //     of a query, with respect to the entities currently being tracked by this instance.
        public MergeOption MergeOption
        {
            get
            {
                return baseContext.MergeOption;
            }
            set
            {
                baseContext.MergeOption = value;
            }
        }

        public JoinOption JoinOption
        {
            get { return joinOption; }
            set { joinOption = value; }
        }
    }
}
