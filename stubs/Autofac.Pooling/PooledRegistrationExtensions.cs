// Stand-in for the Autofac.Pooling package, which the registry does not serve: a pooled
// registration here is a plain one-instance-per-lifetime-scope registration, with no pool.
using Autofac.Builder;

namespace Autofac.Pooling
{
    public static class PooledRegistrationExtensions
    {
        public static IRegistrationBuilder<TLimit, TActivatorData, TStyle> PooledInstancePerLifetimeScope<TLimit, TActivatorData, TStyle>(
            this IRegistrationBuilder<TLimit, TActivatorData, TStyle> registration)
            => registration.InstancePerLifetimeScope();
    }
}
