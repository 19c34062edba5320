using System;

namespace Led.Common.ViewModels.Logs
{
    public class MetricModel
    {
        public MetricModel(byte id, string title, string unit)
        {
            Id = id;
            Title = title;
            Unit = unit;
            // Raw bytes are read as UInt32 unless the caller sets another type after construction.
            ConverterType = typeof(UInt32);
        }
        public byte Id { get; set; }
        public string Title { get; set; }
        public string Unit { get; set; }

        /// <summary>
        /// Not set by the constructor, so it stays Count (0) unless assigned.
        /// </summary>
        public MetricType Type { get; set; }

        /// <summary>
        /// Конвертер используется для конвертации raw bytes в нужный нам тип UInt32 или string . 
        /// строковое представление конвертенных байтов используется для дальнейшей конвертации , например в int температуры, время в часах и тд
        /// </summary>
        public Type ConverterType { get; set; }

        public enum MetricType
        {
            Count = 0,
            Time = 1,
            Temperature = 2
        };
    }
}
