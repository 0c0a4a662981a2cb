/*
 * Fills static delegate fields at run time: BindStubs resolves a type from the module's metadata
 * and gives each of its public fields a delegate built from a method resolved by metadata token,
 * using the module set by the static constructor.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;

namespace DelegateBinding
{
    class DelegateStubBinder
    {
        internal static Module ManifestModule;

        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void BindStubs(int typemdt)
        {
            // 0x02000000 is the TypeDef table prefix, so typemdt is a row number, e.g. 5 gives
            // token 0x02000005.
            Type type = ManifestModule.ResolveType(0x02000000 + typemdt);
            foreach (var mtdStub in type.GetFields())
            {
                var method = (MethodInfo)ManifestModule.ResolveMethod(mtdStub.MetadataToken + 0x06000000);
                mtdStub.SetValue(null, Delegate.CreateDelegate(type, method));
            }
        }

        internal delegate void ObjectHandler(object o);

        [MethodImpl(MethodImplOptions.NoInlining)]
        static DelegateStubBinder()
        {
            ManifestModule = typeof(DelegateStubBinder).Assembly.ManifestModule;
        }
    }
}
