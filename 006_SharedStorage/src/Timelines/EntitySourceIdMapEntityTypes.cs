/*
 * Translates entity type names to compact byte ids and back through one two-way dictionary.
 */
using Finkit.ManicTime.Shared;
using Shared.Storage.Timelines.ChangeLogs.Schema;

namespace Shared.Storage.Timelines
{
    public static class EntitySourceIdMapEntityTypes
    {
        /// <summary>
        /// Each of the four entity types has its own byte from 1 to 4, so the two lookups are
        /// inverses. For example, Group maps to 2 and 2 maps back to Group.
        /// </summary>
        private static readonly BiDictionary<string, byte> _entityTypes = new BiDictionary<string, byte>
                                                                          {
                                                                              { EntityTypes.Activity, 1 },
                                                                              { EntityTypes.Group, 2 },
                                                                              { EntityTypes.GroupList, 3 },
                                                                              { EntityTypes.Folder, 4 }
                                                                          };

        /// <summary>
        /// Lookups for names or ids outside these four entries depend on the BiDictionary indexer.
        /// </summary>
        public static byte GetEntityTypeId(string entityType)
        {
            return _entityTypes[entityType];
        }

        public static string GetEntityType(byte entityTypeId)
        {
            return _entityTypes[entityTypeId];
        }
    }
}
