// Stand-in for Captain of Industry's core assemblies (Mafi, Mafi.Core), which no registry serves: plain
// types with only the members that the mod uses.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Mafi
{
    public struct Option<T> { }
    public struct VersionSlim { }
    public sealed class DependencyResolverBuilder { }
    public sealed class DependencyResolver { }

    public struct ColorRgba
    {
        public readonly int R, G, B, A;
        public ColorRgba(int r, int g, int b, int a) { R = r; G = g; B = b; A = a; }
    }

    public struct Percent { }

    public static class PercentExtensions
    {
        public static Percent Percent(this int value) => default;
    }

    public static class Log
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Error(string message) => Console.Error.WriteLine(message);
    }
}

namespace Mafi.Collections
{
    public class Dict<TKey, TValue> : Dictionary<TKey, TValue>
    {
        public TValue GetOrAdd(TKey key, Func<TKey, TValue> factory)
        {
            if (!TryGetValue(key, out var value)) this[key] = value = factory(key);
            return value;
        }
    }

    public class Lyst<T> : List<T> { }
}

namespace Mafi.Collections.ImmutableCollections
{
    public struct ImmutableArray<T> : IEnumerable<T>
    {
        private readonly T[] m_items;
        internal ImmutableArray(T[] items) { m_items = items; }

        public int Length => m_items?.Length ?? 0;
        public bool IsEmpty => Length == 0;
        public T this[int index] => m_items[index];

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)(m_items ?? new T[0])).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class ImmutableArray
    {
        public static ImmutableArray<T> ToImmutableArray<T>(IEnumerable<T> items) => new ImmutableArray<T>(items.ToArray());
    }
}

namespace Mafi.Localization
{
    public struct LocStrFormatted
    {
        public readonly string Value;
        public LocStrFormatted(string value) { Value = value; }
    }

    public struct LocStr
    {
        private readonly string m_text;
        internal LocStr(string text) { m_text = text; }
        public LocStrFormatted AsFormatted => new LocStrFormatted(m_text);
    }

    public sealed class LangInfo
    {
        public string CultureInfoId => CultureInfo.CurrentUICulture.Name;
    }

    public static class LocalizationManager
    {
        public static LangInfo CurrentLangInfo { get; } = new LangInfo();
        public static LocStr CreateAlreadyLocalizedStr(string key, string text) => new LocStr(text);
    }
}

namespace Mafi.Core.Game
{
    public interface IConfig { }
}

namespace Mafi.Core.Mods
{
    // The game calls a mod through it; here the example does.
    public interface IMod { }

    public sealed class ModManifest
    {
        public string RootDirectoryPath { get; }
        public ModManifest(string rootDirectoryPath) { RootDirectoryPath = rootDirectoryPath; }
    }

    public sealed class ModJsonConfig
    {
        public ModJsonConfig(IMod mod) { }
    }

    public sealed class ProtoRegistrator { }
}

namespace Mafi.Core.Prototypes
{
    public sealed class ProtosDb { }
}
