/*
 * Attribute allowed on any target, holding a fixed Rate set by its constructor and a separately
 * settable Evalue.
 */
using System;

[AttributeUsage(AttributeTargets.All)]
public class EnumValueAttribute : Attribute
{
   double evalue;

   public readonly double Rate;
   public double Evalue
   {
      get { return evalue; }
      set { evalue = value; }
   }

   public EnumValueAttribute(double rate) { Rate = rate; }
}
