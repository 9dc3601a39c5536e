/*
 * Holds one tag source instance as TagSourceInstanceDatabase stores it. The id, update time and
 * timestamp are read-only and set only by the eight-argument constructor. Content fields can be
 * set through properties.
 */
using System;
using System.Dynamic;

namespace ManicTime.Client.Win.Migrator.Commands.Migrate.Target.TagSource
{
    public class TagSourceInstanceDocument
    {
        /// <summary>
        /// A document made with the parameterless constructor has id 0 until the database rebuilds
        /// it with stored metadata.
        /// </summary>
        private readonly int _tagSourceInstanceId;
        private string _serviceProviderId;
        private string _name;
        private string[] _startingTags;
        private bool _isApprovedTagSource;
        /// <summary>
        /// An ExpandoObject, so settings of any tag source type can be held as dynamic members.
        /// </summary>
        private ExpandoObject _settings;
        private readonly DateTime _updatedUtcTime;
        private readonly string _timestamp;

        public int TagSourceInstanceId => _tagSourceInstanceId;
        
        public string ServiceProviderId { 
            get => _serviceProviderId; 
            set => _serviceProviderId = value; 
        }

        public string Name { 
            get => _name; 
            set => _name = value; 
        } 

        public string[] StartingTags { 
            get => _startingTags; 
            set => _startingTags = value; 
        }

        public bool IsApprovedTagSource {
            get => _isApprovedTagSource;
            set => _isApprovedTagSource = value;
        }

        public ExpandoObject Settings { 
            get => _settings; 
            set => _settings = value; 
        }

        public DateTime UpdatedUtcTime => _updatedUtcTime;

        public string Timestamp => _timestamp;

        /// <summary>
        /// Leaves the id, update time and timestamp at 0, the default DateTime and null.
        /// </summary>
        public TagSourceInstanceDocument()
        {
            
        }

        /// <summary>
        /// Used by the database's metadata callback to produce a copy that carries the stored id,
        /// update time and timestamp.
        /// </summary>
        public TagSourceInstanceDocument(
            int tagSourceInstanceId,
            string serviceProviderId,
            string name,
            string[] startingTags,
            bool isApprovedTagSource,
            ExpandoObject settings,
            DateTime updatedUtcTime,
            string timestamp
        )
        {
            _tagSourceInstanceId = tagSourceInstanceId;
            ServiceProviderId = serviceProviderId;
            Name = name;
            StartingTags = startingTags;
            IsApprovedTagSource = isApprovedTagSource;
            Settings = settings;
            _updatedUtcTime = updatedUtcTime;
            _timestamp = timestamp;
        }
    }
}
