// Stand-in for LethalConfig: the in-game config menu keeps the items added to it, each with its entry and options.
using System.Collections.Generic;
using BepInEx.Configuration;
using LethalConfig.ConfigItems;
using LethalConfig.ConfigItems.Options;

namespace LethalConfig
{
    public static class LethalConfigManager
    {
        // the items that the menu lists
        public static readonly List<BaseConfigItem> Items = new List<BaseConfigItem>();

        /// <summary>
        /// The item is only stored; LethalConfig also files it under the calling assembly's mod for
        /// that mod's menu page.
        /// </summary>
        public static void AddConfigItem(BaseConfigItem configItem)
        {
            Items.Add(configItem);
        }
    }
}

namespace LethalConfig.ConfigItems
{
    public abstract class BaseConfigItem
    {
        protected BaseConfigItem(ConfigEntryBase entry, BaseOptions options)
        {
            Entry = entry;
            Options = options;
        }

        public ConfigEntryBase Entry { get; }

        public BaseOptions Options { get; }
    }

    public class FloatInputFieldConfigItem : BaseConfigItem
    {
        public FloatInputFieldConfigItem(ConfigEntry<float> configEntry, FloatInputFieldOptions options) : base(configEntry, options)
        {
        }
    }

    public class TextInputFieldConfigItem : BaseConfigItem
    {
        public TextInputFieldConfigItem(ConfigEntry<string> configEntry, TextInputFieldOptions options) : base(configEntry, options)
        {
        }
    }
}

namespace LethalConfig.ConfigItems.Options
{
    public abstract class BaseOptions
    {
        public bool RequiresRestart { get; set; }
    }

    public class FloatInputFieldOptions : BaseOptions
    {
        public float Min { get; set; }

        public float Max { get; set; }
    }

    public class TextInputFieldOptions : BaseOptions
    {
    }
}
