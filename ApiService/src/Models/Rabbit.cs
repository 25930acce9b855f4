/*
 * Data holders for consumer, queue, channel and user records; Rabbit and RabbitUser derive
 * activity, status and an administrator check from stored fields.
 */
using System.Collections.Generic;

namespace ApiService.Models
{
    public class Rabbit
    {
        public List<ConsumerDetail> consumer_details { get; set; }

        public bool Active 
        {
            // Only the first consumer detail counts; a null or empty list reads as inactive.
            get => consumer_details?.Count > 0 ? consumer_details[0].active : false;
        }

        public string Status 
        {
            // Same first-entry rule; a null or empty list gives an empty string.
            get => consumer_details?.Count > 0 ? consumer_details[0].activity_status : "";
        }
    }

    public class ConsumerDetail
    {
        public bool active { get; set; }
        public string activity_status { get; set; }
    }

    public class ChannelDetails
    {
        public string user { get; set; }
    }

    public class Queue
    {
        public string name { get; set; }
        public string vhost { get; set; }
    }

    public class RabbitConsumer
    {
        public bool active { get; set; }
        public string activity_status { get; set; }
        public ChannelDetails channel_details { get; set; }
        public Queue queue { get; set; }
    }

    public class RabbitUser 
    {
        public string name { get; set; }
        public string tags { get; set; }

        /// <summary>
        /// Exact, case-sensitive match, so a tags value such as "administrator,x" fails.
        /// </summary>
        public bool IsAdministrator { get => tags == "administrator";  }
    }
}
