// Stand-in for the store host's database: the in-memory tables every stand-in service reads and writes (a DI singleton).
using Nop.Core;
using Nop.Core.Domain.Catalog;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Directory;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Logging;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Stores;

namespace Nop.StandIn
{
    /// <summary>
    /// The in-memory database. The public lists are the tables; services go through the locked helpers below
    /// (Insert, GetById, FirstOrDefault, Where, Count, Update, Delete), and so should code that writes while requests run.
    /// </summary>
    public class NopStandInData
    {
        private readonly object _lock = new();
        private readonly Dictionary<Type, object> _tables = new();

        public NopStandInData()
        {
            _tables[typeof(Store)] = Stores;
            _tables[typeof(Customer)] = Customers;
            _tables[typeof(Address)] = Addresses;
            _tables[typeof(Country)] = Countries;
            _tables[typeof(StateProvince)] = StateProvinces;
            _tables[typeof(Currency)] = Currencies;
            _tables[typeof(Product)] = Products;
            _tables[typeof(ShoppingCartItem)] = ShoppingCartItems;
            _tables[typeof(Order)] = Orders;
            _tables[typeof(OrderItem)] = OrderItems;
            _tables[typeof(OrderNote)] = OrderNotes;
            _tables[typeof(RecurringPayment)] = RecurringPayments;
            _tables[typeof(RecurringPaymentHistory)] = RecurringPaymentHistory;
            _tables[typeof(Setting)] = Settings;
            _tables[typeof(LocaleStringResource)] = LocaleResources;
            _tables[typeof(GenericAttribute)] = GenericAttributes;
            _tables[typeof(Log)] = Logs;
        }

        public List<Store> Stores { get; } = new();
        public List<Customer> Customers { get; } = new();
        public List<Address> Addresses { get; } = new();
        public List<Country> Countries { get; } = new();
        public List<StateProvince> StateProvinces { get; } = new();
        public List<Currency> Currencies { get; } = new();
        public List<Product> Products { get; } = new();
        public List<ShoppingCartItem> ShoppingCartItems { get; } = new();
        public List<Order> Orders { get; } = new();
        public List<OrderItem> OrderItems { get; } = new();
        public List<OrderNote> OrderNotes { get; } = new();
        public List<RecurringPayment> RecurringPayments { get; } = new();
        public List<RecurringPaymentHistory> RecurringPaymentHistory { get; } = new();
        public List<Setting> Settings { get; } = new();
        public List<LocaleStringResource> LocaleResources { get; } = new();
        public List<GenericAttribute> GenericAttributes { get; } = new();
        public List<Log> Logs { get; } = new();

        /// <summary>Id of the customer the work context returns (a new guest is created and set here when there is none)</summary>
        public int CurrentCustomerId { get; set; }

        /// <summary>Id of the store the store context returns (the first store when there is none with this id)</summary>
        public int CurrentStoreId { get; set; }

        /// <summary>Admin store scope (0 = all stores); as the host, it counts only when there are two stores or more</summary>
        public int ActiveStoreScopeConfiguration { get; set; }

        /// <summary>Shipping cost of a cart that requires shipping (primary store currency)</summary>
        public decimal ShippingRate { get; set; }

        /// <summary>Tax rate in percent, applied to the product subtotal (not to shipping or payment fees)</summary>
        public decimal TaxRatePercent { get; set; }

        /// <summary>System names of installed plug-ins: a payment method is active when installed and listed in PaymentSettings.ActivePaymentMethodSystemNames</summary>
        public HashSet<string> InstalledPlugins { get; } = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Adds the entity to its table with the next Id</summary>
        public T Insert<T>(T entity) where T : BaseEntity
        {
            lock (_lock)
            {
                var table = Table<T>();
                entity.Id = table.Count == 0 ? 1 : table.Max(e => e.Id) + 1;
                table.Add(entity);

                return entity;
            }
        }

        /// <summary>The entity with this Id, or null (also for Id 0)</summary>
        public T GetById<T>(int id) where T : BaseEntity
        {
            if (id == 0)
                return null;

            lock (_lock)
                return Table<T>().FirstOrDefault(e => e.Id == id);
        }

        public T FirstOrDefault<T>(Func<T, bool> predicate) where T : BaseEntity
        {
            lock (_lock)
                return Table<T>().FirstOrDefault(predicate);
        }

        /// <summary>A snapshot list of the matching entities</summary>
        public List<T> Where<T>(Func<T, bool> predicate) where T : BaseEntity
        {
            lock (_lock)
                return Table<T>().Where(predicate).ToList();
        }

        public int Count<T>() where T : BaseEntity
        {
            lock (_lock)
                return Table<T>().Count;
        }

        /// <summary>Stores the entity: entities are kept by reference, so this only replaces a different instance with the same Id</summary>
        public void Update<T>(T entity) where T : BaseEntity
        {
            lock (_lock)
            {
                var table = Table<T>();
                var index = table.FindIndex(e => e.Id == entity.Id);
                if (index < 0)
                    throw new InvalidOperationException($"{typeof(T).Name} #{entity.Id} does not exist");

                table[index] = entity;
            }
        }

        /// <summary>Removes the matching entities; returns how many</summary>
        public int Delete<T>(Func<T, bool> predicate) where T : BaseEntity
        {
            lock (_lock)
                return Table<T>().RemoveAll(e => predicate(e));
        }

        private List<T> Table<T>() where T : BaseEntity
        {
            if (_tables.TryGetValue(typeof(T), out var table))
                return (List<T>)table;

            throw new InvalidOperationException($"NopStandInData has no table of {typeof(T).Name}");
        }
    }
}
