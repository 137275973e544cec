// Stand-in for the store host's Nop.Services.Customers and Nop.Services.Common: customers, addresses and generic attributes over NopStandInData.
using Nop.Core;
using Nop.Core.Domain.Common;
using Nop.Core.Domain.Customers;
using Nop.StandIn;

namespace Nop.Services.Customers
{
    public partial interface ICustomerService
    {
        Task<Customer> GetCustomerByIdAsync(int customerId);
        Task<bool> IsGuestAsync(Customer customer, bool onlyActiveCustomerRoles = true);
        Task<bool> IsRegisteredAsync(Customer customer, bool onlyActiveCustomerRoles = true);
    }

    /// <summary>Customers; the stand-in keeps no roles: a customer without e-mail and user name is a guest, else registered</summary>
    public partial class CustomerService : ICustomerService
    {
        private readonly NopStandInData _data;

        public CustomerService(NopStandInData data)
        {
            _data = data;
        }

        public Task<Customer> GetCustomerByIdAsync(int customerId)
        {
            return Task.FromResult(_data.GetById<Customer>(customerId));
        }

        /// <summary>
        /// onlyActiveCustomerRoles is ignored here. The host decides by membership in the guests
        /// role and uses the flag to consider only active roles.
        /// </summary>
        public Task<bool> IsGuestAsync(Customer customer, bool onlyActiveCustomerRoles = true)
        {
            ArgumentNullException.ThrowIfNull(customer);

            return Task.FromResult(string.IsNullOrEmpty(customer.Email) && string.IsNullOrEmpty(customer.Username));
        }

        /// <summary>
        /// Here onlyActiveCustomerRoles requires the customer itself to be active. The host applies
        /// the flag to the Active state of the registered role and does not look at
        /// Customer.Active.
        /// </summary>
        public async Task<bool> IsRegisteredAsync(Customer customer, bool onlyActiveCustomerRoles = true)
        {
            return !await IsGuestAsync(customer, onlyActiveCustomerRoles) && (customer.Active || !onlyActiveCustomerRoles);
        }
    }
}

namespace Nop.Services.Common
{
    public partial interface IAddressService
    {
        Task<Address> GetAddressByIdAsync(int addressId);
        Task<IList<Address>> GetAddressesByIdsAsync(int[] addressIds);
        Task UpdateAddressAsync(Address address);
    }

    public partial class AddressService : IAddressService
    {
        private readonly NopStandInData _data;

        public AddressService(NopStandInData data)
        {
            _data = data;
        }

        public Task<Address> GetAddressByIdAsync(int addressId)
        {
            return Task.FromResult(_data.GetById<Address>(addressId));
        }

        public Task<IList<Address>> GetAddressesByIdsAsync(int[] addressIds)
        {
            if (addressIds == null || addressIds.Length == 0)
                return Task.FromResult<IList<Address>>(new List<Address>());

            return Task.FromResult<IList<Address>>(_data.Where<Address>(a => addressIds.Contains(a.Id)));
        }

        public Task UpdateAddressAsync(Address address)
        {
            ArgumentNullException.ThrowIfNull(address);
            _data.Update(address);

            return Task.CompletedTask;
        }
    }

    public partial interface IGenericAttributeService
    {
        Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default);
        Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0);
    }

    /// <summary>Attributes of any entity, keyed by entity type name, entity id, key and store; an empty value deletes the attribute</summary>
    public partial class GenericAttributeService : IGenericAttributeService
    {
        private readonly NopStandInData _data;

        public GenericAttributeService(NopStandInData data)
        {
            _data = data;
        }

        public Task<TPropType> GetAttributeAsync<TPropType>(BaseEntity entity, string key, int storeId = 0, TPropType defaultValue = default)
        {
            ArgumentNullException.ThrowIfNull(entity);

            var attribute = Find(entity, key, storeId);
            if (attribute == null || string.IsNullOrEmpty(attribute.Value))
                return Task.FromResult(defaultValue);

            return Task.FromResult(CommonHelper.To<TPropType>(attribute.Value));
        }

        public Task SaveAttributeAsync<TPropType>(BaseEntity entity, string key, TPropType value, int storeId = 0)
        {
            ArgumentNullException.ThrowIfNull(entity);

            var valueStr = CommonHelper.To<string>(value);
            var attribute = Find(entity, key, storeId);

            if (attribute != null)
            {
                if (string.IsNullOrWhiteSpace(valueStr))
                    _data.Delete<GenericAttribute>(a => a == attribute);
                else
                {
                    attribute.Value = valueStr;
                    attribute.CreatedOrUpdatedDateUTC = DateTime.UtcNow;
                }
            }
            else if (!string.IsNullOrWhiteSpace(valueStr))
            {
                _data.Insert(new GenericAttribute
                {
                    EntityId = entity.Id,
                    KeyGroup = entity.GetType().Name,
                    Key = key,
                    Value = valueStr,
                    StoreId = storeId,
                    CreatedOrUpdatedDateUTC = DateTime.UtcNow
                });
            }

            return Task.CompletedTask;
        }

        protected GenericAttribute Find(BaseEntity entity, string key, int storeId)
        {
            var keyGroup = entity.GetType().Name;

            return _data.FirstOrDefault<GenericAttribute>(a => a.EntityId == entity.Id && a.StoreId == storeId &&
                a.KeyGroup == keyGroup && string.Equals(a.Key, key, StringComparison.OrdinalIgnoreCase));
        }
    }
}
