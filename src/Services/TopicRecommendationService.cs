using System;
using System.Text.Json;

namespace AcademicPaperAssistant
{
    /// <summary>
    /// 话题推荐项
    /// </summary>
    public class TopicItem
    {
        /// <summary>
        /// 话题标题
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// 话题描述
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// 话题创新点
        /// </summary>
        public string Innovation { get; set; }

        /// <summary>
        /// 研究难度（低/中/高）
        /// </summary>
        public string Difficulty { get; set; }
    }

    /// <summary>
    /// 保存的话题项
    /// </summary>
    public class SavedTopicItem
    {
        /// <summary>
        /// 话题ID
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// 话题标题
        /// </summary>
        public string Title { get; set; }

        /// <summary>
        /// 话题描述
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// 话题创新点
        /// </summary>
        public string Innovation { get; set; }

        /// <summary>
        /// 研究难度（低/中/高）
        /// </summary>
        public string Difficulty { get; set; }

        /// <summary>
        /// 保存时间
        /// </summary>
        public DateTime SavedTime { get; set; }
    }
}
