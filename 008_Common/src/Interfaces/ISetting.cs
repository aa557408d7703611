/*
 * A single settings entry: a mutable name paired with a string value.
 */
using System;
namespace Common.Interfaces {
    public interface ISetting {
        String Name { get; set; }
        String Value { get; set; }
    }
}
