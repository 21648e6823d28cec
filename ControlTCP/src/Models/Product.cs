/*
 * Plain data holder for one product's details, with settable properties and no logic, validation
 * or change notification; a new instance has null strings, Version 0 and Goer false.
 */
using System;
namespace ControlTCP.Models
{
    public class Product
    {
        public Product()
        {
        }

        public string Model { get; set; }
        public string Serial { get; set; }
        public string IP { get; set; }
        public int Version { get; set; }
        public string DisplayVersion { get; set; }
        public string Type { get; set; }
        public string Info { get; set; }
        public bool Goer { get; set; }
        public string ZoneName { get; set; }
    }
}
