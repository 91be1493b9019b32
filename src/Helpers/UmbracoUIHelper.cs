/*
 * Registers back-office elements driven by a TalbezoConfig: it writes display names into a plugin
 * language XML file, then adds sections, trees, dashboards and content app factories to the host's
 * registered collections. Each collection is changed by reading its base type's private "_items"
 * field through reflection, copying it into a list, inserting the new items and writing back a
 * LazyReadOnlyCollection over that list. CreateUIElements fixes the order: language file, then
 * sections (which also add per-section summary dashboards), trees, configured dashboards and
 * content apps. Items whose alias key already exists are skipped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Talbezo.Configuration;
using Talbezo.Configuration.Actions;
using Talbezo.Resolvers;
using Talbezo.Web.Controllers.Trees;
using Talbezo.Web.Factories;
using NUglify.Helpers;
using Umbraco.Cms.Core.Composing;
using Umbraco.Cms.Core.ContentApps;
using Umbraco.Cms.Core.Dashboards;
using Umbraco.Cms.Core.Hosting;
using Umbraco.Cms.Core.Manifest;
using Umbraco.Cms.Core.Models.ContentEditing;
using Umbraco.Cms.Core.Sections;
using Umbraco.Cms.Core.Trees;
using Umbraco.Cms.Core.Xml;

namespace Talbezo.Web.Helpers
{
    /// <summary>
    /// Holds the lazily resolved collections it edits, plus services for path mapping and for
    /// building content app factories.
    /// </summary>
    public class UmbracoUIHelper
    {
        /// <summary>
        /// The Lazy wrappers defer resolving each collection until one of the Add methods reads
        /// .Value.
        /// </summary>
        private readonly Lazy<ContentAppFactoryCollection> _contentAppFactoryCollection;
        private readonly Lazy<SectionCollection> _sectionCollection;
        private readonly Lazy<TreeCollection> _treeCollection;
        private readonly Lazy<DashboardCollection> _dashboardCollection;
        private readonly IHostingEnvironment _hostingEnvironment;
        private readonly ITalbezoNodeUdiResolver _nodeUdiResolver;
        private readonly ScopedExecutionContext _scopedContext;
        /// <summary>
        /// Leaves every field null, so on such an instance only members that take everything as
        /// arguments (AddNameToLangFile, the Add...ToLangFile helpers, GetDefaultLangFileXml) can
        /// run.
        /// </summary>
        internal UmbracoUIHelper() { }
        public UmbracoUIHelper(
            Lazy<ContentAppFactoryCollection> contentAppFactoryCollection,
            Lazy<SectionCollection> sectionCollection,
            Lazy<TreeCollection> treeCollection,
            Lazy<DashboardCollection> dashboardCollection,
            IHostingEnvironment hostingEnvironment,
            ITalbezoNodeUdiResolver nodeUdiResolver,
            ScopedExecutionContext scopedContext)
        {
            _contentAppFactoryCollection = contentAppFactoryCollection;
            _sectionCollection = sectionCollection;
            _treeCollection = treeCollection;
            _dashboardCollection = dashboardCollection;
            _hostingEnvironment = hostingEnvironment;
            _nodeUdiResolver = nodeUdiResolver;
            _scopedContext = scopedContext;
        }

        /// <summary>
        /// The language file is updated before any collection is touched. AddDashboards runs after
        /// AddSections, so it re-reads the dashboard field and keeps the summary dashboards that
        /// AddSections already added.
        /// </summary>
        internal void CreateUIElements(TalbezoConfig config)
        {
            //We will update the lang file too...
            WithLangFile(langFile =>
            {
                // Compound |= on bool does not short-circuit, so every helper runs even after an
                // earlier one has reported a change.
                var changed = false;
                changed |= AddSectionsNameToLangFile(langFile, config.Sections.Values);
                changed |= AddDashboardNamesToLangFile(langFile, config.Dashboards.Values);
                changed |= AddActionNamesToLangFile(langFile,
                    config.Collections.Values
                        .SelectMany(x => x.Actions.Values));
                // Only trees that have a group alias get a "treeHeader" key.
                changed |= AddTreeGroupNamesToLangFile(langFile, config.Trees.Values.Where(x => !x.GroupAlias.IsNullOrWhiteSpace()));
                return changed;
            });

            //Sections
            AddSections(config.Sections.Values);

            //Trees
            AddTrees(config.Trees.Values);

            //Dashboards
            AddDashboards(config.Dashboards.Values);

            //ContextApps
            AddContentAppFactories(config.ContextApps.Values);
        }

        internal bool AddSectionsNameToLangFile(System.Xml.XmlDocument langFile, IEnumerable<TalbezoSectionConfig> sectionConfigs)
        {
            // The AddNameToLangFile call sits to the left of || so it runs for every section. With
            // r on the left, the first change would short-circuit and later names would not be
            // written.
            return sectionConfigs.Aggregate(false, (r, sectionConfig) => AddNameToLangFile(langFile, "sections", sectionConfig.Alias, sectionConfig.Name) || r);
        }

        internal bool AddDashboardNamesToLangFile(System.Xml.XmlDocument langFile, IEnumerable<TalbezoDashboardConfig> dashboardConfigs)
        {
            return dashboardConfigs.Aggregate(false, (r, dashboardConfig) => AddNameToLangFile(langFile, "dashboardTabs", dashboardConfig.Alias, dashboardConfig.Name) || r);
        }

        internal bool AddActionNamesToLangFile(System.Xml.XmlDocument langFile, IEnumerable<ITalbezoActionBase> itemActions)
        {
            // The single | makes both keys get written. For alias "publish" and name "Publish",
            // the keys are "publish" → "Publish" and "save-and-publish" → "Save & Publish".
            return itemActions.Aggregate(false, (r, itm) => (AddNameToLangFile(langFile, "actions", itm.Alias, itm.Name)
                | AddNameToLangFile(langFile, "actions", "save-and-" + itm.Alias, "Save & " + itm.Name)) || r);
        }

        internal bool AddTreeGroupNamesToLangFile(System.Xml.XmlDocument langFile, IEnumerable<TalbezoTreeConfig> treeConfigs)
        {
            return treeConfigs.Aggregate(false, (r, itm) => AddNameToLangFile(langFile, "treeHeader", itm.GroupAlias, itm.GroupName) || r);
        }

        /// <summary>
        /// Finds or creates the area element, then adds or updates the key element and returns true
        /// when the document changed. Creating an area alone sets no flag, but a new area has no
        /// keys, so a key is always added and true is returned.
        /// </summary>
        internal bool AddNameToLangFile(System.Xml.XmlDocument langFile, string area, string key, string value)
        {
            var changed = false;

            // The area alias is placed into the XPath query as it is; callers pass fixed area
            // names.
            var areaNode = langFile.SelectSingleNode($"//area[@alias='{area}']");
            if (areaNode == null)
            {
                areaNode = langFile.CreateElement("area");
                var areaAlias = langFile.CreateAttribute("alias");
                areaAlias.Value = area;
                areaNode.Attributes.Append(areaAlias);
                langFile.DocumentElement.AppendChild(areaNode);
            }

            if (areaNode != null)
            {
                // Only direct child elements named "key" count, matched on their alias attribute.
                var itemNode = areaNode.ChildNodes.OfType<System.Xml.XmlElement>()
                    .FirstOrDefault(x => x.Name == "key" && x.GetAttribute("alias") == key);
                if (itemNode != null)
                {
                    if (itemNode.InnerText != value)
                    {
                        // Only keys carrying an "autogen" attribute are overwritten. Keys written
                        // by hand, or the seeded keys of the default file, keep their text even
                        // when the config name differs.
                        if (itemNode.Attributes?["autogen"] != null)
                        {
                            itemNode.InnerText = value;
                            changed = true;
                        }
                    }
                }
                else
                {
                    var el = langFile.CreateElement("key");
                    el.InnerText = value;

                    var elAlias = langFile.CreateAttribute("alias");
                    elAlias.Value = key;
                    el.Attributes.Append(elAlias);

                    // Marks the key as generated so later runs may update its text.
                    var elAutogen = langFile.CreateAttribute("autogen");
                    elAutogen.Value = "true";
                    el.Attributes.Append(elAutogen);

                    areaNode.AppendChild(el);
                    changed = true;
                }
            }

            return changed;
        }

        /// <summary>
        /// Loads the English language file, or the built-in default when the file is absent, and
        /// passes it to docAction. The file is saved only when docAction returns true, so a default
        /// document that produced no change is never written to disk.
        /// </summary>
        internal void WithLangFile(Func<System.Xml.XmlDocument, bool> docAction)
        {
            var langPath = "/App_Plugins/Talbezo/lang";
            var langFileRelativePath = langPath + "/en-US.xml";
            var langPathAbsolute = _hostingEnvironment.MapPathContentRoot(langPath);
            var langFileAbsolutePath = langPathAbsolute + "/en-US.xml";

            // The directory is created before any save, so langFile.Save has a target folder on
            // first run.
            if (!System.IO.Directory.Exists(langPathAbsolute))
            {
                System.IO.Directory.CreateDirectory(langPathAbsolute);
            }

            // An existing file is read through its content-relative path, and the save uses the
            // absolute path of the same file.
            var langFile = System.IO.File.Exists(langFileAbsolutePath) ? XmlHelper.OpenAsXmlDocument(langFileRelativePath, _hostingEnvironment) : GetDefaultLangFileXml();
            var changed = docAction(langFile);
            if (changed)
            {
                langFile.Save(langFileAbsolutePath);
            }

        }

        /// <summary>
        /// The seed keys here carry no autogen attribute. A section aliased "talbezo" therefore
        /// keeps the text "Talbezo" whatever name its config gives.
        /// </summary>
        internal System.Xml.XmlDocument GetDefaultLangFileXml()
        {
            var xml = new System.Xml.XmlDocument();
            xml.LoadXml(@"<?xml version=""1.0"" encoding=""utf-8"" standalone=""yes""?>
<language alias=""en"" intName=""English (US)"" localName=""English (US)"" lcid="""" culture=""en-US"">
    <creator>
        <name>Talbezo</name>
        <link>https://plugin-vendor.example</link>
    </creator>
    <area alias=""sections"">
        <key alias=""talbezo"">Talbezo</key>
    </area>
    <area alias=""dashboardTabs"">
        <key alias=""summary"">Summary</key>
        <key alias=""talbezo"">Talbezo</key>
    </area>
</language>");
            return xml;
        }

        /// <summary>
        /// Adds configured dashboards in Ordinal order. Existing aliases are skipped, using a
        /// lookup built from the items present before this call.
        /// </summary>
        internal void AddDashboards(IEnumerable<TalbezoDashboardConfig> dashboardConfigs)
        {
            //Add to dashboards
            var dashboardCollection = _dashboardCollection.Value;

            // The private "_items" field is declared on the collection's base type, so GetField is
            // called on BaseType rather than on the concrete type.
            var field = dashboardCollection.GetType().BaseType.GetField("_items", BindingFlags.NonPublic | BindingFlags.Instance);

            // The copy is edited freely and only written back as a whole at the end.
            var items = ((IEnumerable<IDashboard>)field.GetValue(dashboardCollection)).ToList();
            var itemsLookup = items.ToLookup(x => x.Alias, x => x);

            dashboardConfigs.OrderBy(x => x.Ordinal)
                .ForEach(cfg =>
                {
                    if (itemsLookup.Contains(cfg.Alias))
                    {
                        return;
                    }

                    // Every configured dashboard uses the same view. The config's alias, visible
                    // sections and access rules are passed to it.
                    var newItem = new ManifestDashboard
                    {
                        Alias = cfg.Alias,
                        Sections = cfg.Visibility.Sections.ToArray(),
                        AccessRules = cfg.Visibility.AccessRules.ToArray(),
                        View = "/App_Plugins/Talbezo/backoffice/talbezo/dashboard.html"
                    };

                    var inserted = false;

                    // "Before" inserts at the target's index. "After" inserts just past it, unless
                    // the target is last; for items [a,b,c] and After c, index 2 is not below
                    // Count-1=2, so the item is appended, which lands in the same place. A target
                    // alias that is not found also appends.
                    if (cfg.RelativePosition != null)
                    {
                        var positionIndex = items.FindIndex(x => x.Alias == cfg.RelativePosition.TargetAlias);
                        if (positionIndex != -1)
                        {
                            if (cfg.RelativePosition.Type == TalbezoRelativePositionType.Before)
                            {
                                items.Insert(positionIndex, newItem);
                                inserted = true;
                            }
                            else if (positionIndex < items.Count - 1)
                            {
                                items.Insert(positionIndex + 1, newItem);
                                inserted = true;
                            }
                        }
                    }

                    if (!inserted)
                    {
                        items.Add(newItem);
                    }
                });

            // The new collection's factory closes over the edited list, so the registered
            // collection now enumerates it.
            field.SetValue(dashboardCollection, new LazyReadOnlyCollection<IDashboard>(() => items));
        }

        internal void AddContentAppFactories(IEnumerable<TalbezoContextAppConfig> contextAppConfigs)
        {
            //Add new factories into the ContentAppFactoryCollection
            var contentAppFactoryCollection = _contentAppFactoryCollection.Value;

            //This gets us access to the internal mutable collection
            var field = contentAppFactoryCollection.GetType().BaseType.GetField("_items", BindingFlags.NonPublic | BindingFlags.Instance);

            var items = ((IEnumerable<IContentAppFactory>)field.GetValue(contentAppFactoryCollection)).ToList();
            // Adds factories only when none of type TalbezoContextAppFactory is registered yet and
            // at least one config exists, so a repeat call adds nothing. There is one factory per
            // config, appended in Ordinal order.
            if (items.All(x => !(x is TalbezoContextAppFactory)) && contextAppConfigs.Any())
            {
                items.AddRange(contextAppConfigs.OrderBy(x => x.Ordinal)
                    .Select(config =>
                        new TalbezoContextAppFactory(config, _nodeUdiResolver, _scopedContext)));
                // The field is replaced only when factories were added; otherwise the collection
                // stays untouched.
                field.SetValue(contentAppFactoryCollection, new LazyReadOnlyCollection<IContentAppFactory>(() => items));
            }
        }


        /// <summary>
        /// Same insert-and-position steps as AddDashboards, using ManifestSection items built from
        /// alias and name.
        /// </summary>
        internal void AddSections(IEnumerable<TalbezoSectionConfig> sectionConfigs)
        {
            //Sections
            var sectionCollection = _sectionCollection.Value;

            var sectionField = sectionCollection.GetType().BaseType.GetField("_items", BindingFlags.NonPublic | BindingFlags.Instance);

            var items = ((IEnumerable<ISection>)sectionField.GetValue(sectionCollection)).ToList();
            var itemsLookup = items.ToLookup(x => x.Alias, x => x);

            sectionConfigs
                .OrderBy(x => x.Ordinal)
                .ForEach(cfg =>
                {
                    if (itemsLookup.Contains(cfg.Alias))
                    {
                        return;
                    }

                    var newItem = new ManifestSection { Alias = cfg.Alias, Name = cfg.Name };

                    var inserted = false;

                    if (cfg.RelativePosition != null)
                    {
                        var positionIndex = items.FindIndex(x => x.Alias == cfg.RelativePosition.TargetAlias);
                        if (positionIndex != -1)
                        {
                            if (cfg.RelativePosition.Type == TalbezoRelativePositionType.Before)
                            {
                                items.Insert(positionIndex, newItem);
                                inserted = true;
                            }
                            else if (positionIndex < items.Count - 1)
                            {
                                items.Insert(positionIndex + 1, newItem);
                                inserted = true;
                            }
                        }
                    }

                    if (!inserted)
                    {
                        items.Add(newItem);
                    }
                });

            sectionField.SetValue(sectionCollection, new LazyReadOnlyCollection<ISection>(() => items));

            // Runs after the section field is replaced and reads the section configs, not the
            // collection.
            AddSectionDashboards(sectionConfigs);
        }

        /// <summary>
        /// Adds a "summary" dashboard for each section that has at least one collection marked
        /// visible on the summary dashboard. It returns early when none qualify, so the dashboard
        /// field is then left alone.
        /// </summary>
        internal void AddSectionDashboards(IEnumerable<TalbezoSectionConfig> sectionConfigs)
        {
            if (!(sectionConfigs.Any(x => x.Collections.Values.Any(y => y.IsVisibleOnSummaryDashboard))))
            {
                return;
            }

            //Add to dashboards
            var dashboardCollection = _dashboardCollection.Value;

            var field = dashboardCollection.GetType().BaseType.GetField("_items", BindingFlags.NonPublic | BindingFlags.Instance);

            var items = ((IEnumerable<IDashboard>)field.GetValue(dashboardCollection)).ToList();
            // The key joins a dashboard's section aliases with "_" and appends its alias. Sections
            // ["orders"] with alias "summary" gives "orders_summary", matching cfg.Alias +
            // "_summary"; a dashboard shared by ["a","b"] gives "a_b_summary" and matches neither.
            var itemsLookup = items.ToLookup(x => string.Join("_", x.Sections) + "_" + x.Alias, x => x);

            sectionConfigs.Where(x => x.Collections.Values.Any(c => c.IsVisibleOnSummaryDashboard)).OrderBy(x => x.Ordinal)
                .ForEach(cfg =>
                {
                    if (itemsLookup.Contains(cfg.Alias + "_summary"))
                    {
                        return;
                    }

                    var newItem = new ManifestDashboard
                    {
                        Alias = "summary",
                        Sections = new string[] { cfg.Alias },
                        View = "/App_Plugins/Talbezo/backoffice/talbezo/sectiondashboard.html"
                    };

                    // Summary dashboards are always appended; they take no relative position.
                    items.Add(newItem);
                });

            field.SetValue(dashboardCollection, new LazyReadOnlyCollection<IDashboard>(() => items));
        }

        /// <summary>
        /// Adds trees in Ordinal order, keyed on section alias plus tree alias, so one tree alias
        /// may exist in several sections.
        /// </summary>
        internal void AddTrees(IEnumerable<TalbezoTreeConfig> treeConfigs)
        {
            //Trees
            var treeCollection = _treeCollection.Value;

            var field = treeCollection.GetType().BaseType.GetField("_items", BindingFlags.NonPublic | BindingFlags.Instance);

            var items = ((IEnumerable<Tree>)field.GetValue(treeCollection)).ToList();
            var itemsLookup = items.ToLookup(x => x.SectionAlias + "_" + x.TreeAlias, x => x);

            treeConfigs.OrderBy(x => x.Ordinal)
                .ForEach(cfg =>
                {
                    if (itemsLookup.Contains(cfg.SectionAlias + "_" + cfg.Alias))
                    {
                        return;
                    }

                    var inserted = false;

                    if (cfg.RelativePosition != null)
                    {
                        // The position target is matched on tree alias alone, in any section.
                        var positionIndex = items.FindIndex(x => x.TreeAlias == cfg.RelativePosition.TargetAlias);
                        if (positionIndex != -1)
                        {
                            // A positioned tree takes the target tree's group instead of
                            // cfg.GroupAlias. Every tree built here uses TalbezoTreeController,
                            // sort order 0 and the Main use.
                            var newItem = new Tree(sortOrder: 0, applicationAlias: cfg.SectionAlias, group: items[positionIndex].TreeGroup, alias: cfg.Alias, title: cfg.Name, use: TreeUse.Main, treeControllerType: typeof(TalbezoTreeController), isSingleNodeTree: false);

                            if (cfg.RelativePosition.Type == TalbezoRelativePositionType.Before)
                            {
                                items.Insert(positionIndex, newItem);
                                inserted = true;
                            }
                            else if (positionIndex < items.Count - 1)
                            {
                                items.Insert(positionIndex + 1, newItem);
                                inserted = true;
                            }
                        }
                    }
                    // Reached when there is no position, no matching target, or an After target
                    // that is last. The tree built in the positioned branch is then dropped, and a
                    // new one is appended using cfg.GroupAlias as its group.
                    if (!inserted)
                    {
                        var newItem = new Tree(sortOrder: 0, applicationAlias: cfg.SectionAlias, group: cfg.GroupAlias, alias: cfg.Alias, title: cfg.Name, use: TreeUse.Main, treeControllerType: typeof(TalbezoTreeController), isSingleNodeTree: false);
                        items.Add(newItem);
                    }
                });

            // Writes the edited list back the same way as the section and dashboard collections.
            field.SetValue(treeCollection, new LazyReadOnlyCollection<Tree>(() => items));
        }
    }
}
