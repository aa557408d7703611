/*
 * WPF binding converters that turn bound values into display values: a ColorType into a media
 * Color and back, a number tested against a threshold into one of two strings, a bool into a
 * Visibility, and a value looked up in a key list into a named brush. Only the color converter
 * converts back; the other three throw NotImplementedException from ConvertBack.
 */
using System;
using System.Text;

using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;
using System.Windows.Media;



namespace WindowsCommon.TypeConverters
{
	public class ColorToColorTypeConverter : IValueConverter
	{
			public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
			{
				object returnValue = null;

				// Any value that is not a ColorType, null included, yields null.
				if (value is WindowsCommon.ColorType)
				{
					ColorType ct = (ColorType)value;
					
					returnValue = Color.FromArgb((byte)ct.A, (byte)ct.R, (byte)ct.G, (byte)ct.B);

				}

				
                return (returnValue);
			}

			public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
			{
				object returnValue = null;

				if (value is System.Windows.Media.Color)
				{
					System.Windows.Media.Color c;
					c = (System.Windows.Media.Color)value;
					// ColorType takes its channels in R, G, B, A order, unlike Color.FromArgb.
					returnValue = new ColorType(c.R, c.G, c.B, c.A);
				}
			
				
                return returnValue;
			}

	};
	
	

	public class NumericComparisonToStringConverter : System.Windows.Data.IValueConverter
	{
		object System.Windows.Data.IValueConverter.Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			
			// The parameter reads "Operator:threshold;whenTrue;whenFalse", e.g.
			// "GreaterThan:10;High;Low". Splitting on both ':' and ';' gives p[0] to p[3], so 12
			// returns "High" and 10 returns "Low".
			string[] p = parameter.ToString().Split(new char[] { ':', ';' });

			float threshold = float.Parse(p[1]);
			// Unboxing requires a boxed float; an int or double value throws InvalidCastException.
			float number = (float)value;

			switch ((ComparisonOperator)Enum.Parse(typeof(ComparisonOperator), p[0])) 
			{
				case ComparisonOperator.GreaterThan:
					if(number>threshold)
					{
						return(p[2]);
					}
					else
					{
						return (p[3]);
					}
					
				case ComparisonOperator.GreaterThanOrEqual:
					if(number>=threshold)
					{
						return(p[2]);
					}
					else
					{
						return(p[3]);
					}
				
				case ComparisonOperator.LessThan:
					if(number<threshold)
					{
						return(p[2]);
					}
					else
					{
						return(p[3]);	
					}

				case ComparisonOperator.LessThanOrEqual:
					if(number<=threshold)
					{
						return(p[2]);
					}
					else
					{
						return(p[3]);
					}

				// Reached for ComparisonOperator members other than these four.
				default:
					throw(new Exception());
			}
			
		}

		object System.Windows.Data.IValueConverter.ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	};


	public class GenericBoolToVisibilityConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			if (value is bool)
			{
				bool BoolWasNegated = false;
				bool theBool = (bool)value;
				
				//defaults in the returns
				Visibility TrueVisibility = Visibility.Visible;
				Visibility FalseVisibility = Visibility.Collapsed;

				// The parameter names the Visibility used for false, e.g. "Hidden". A leading "!"
				// inverts the bool first, so "!Hidden" maps true to Hidden and false to Visible.
				// An unmatched name leaves Collapsed.
				if ((parameter != null) && (parameter is String))
				{
					string sFalseCondition = (string)parameter;
					if (sFalseCondition.StartsWith("!"))
					{
						BoolWasNegated = true;
						sFalseCondition = sFalseCondition.Substring(1);
					}

					//convert the string parameter into a parameter
					foreach (Visibility enumV in typeof(Visibility).GetEnumValues())
					{
						if (typeof(Visibility).GetEnumName(enumV) == sFalseCondition)
						{
							FalseVisibility = enumV;
							break;
						}
					}
				}
				if (BoolWasNegated)
				{
					theBool = !theBool;
				}

				return (theBool ? TrueVisibility : FalseVisibility);
			}
			// Non-bool values pass through unchanged.
			return (value);
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	};

	public class ValueToNamedBrushTypeConverter : IValueConverter
	{
		public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			string v = value.ToString();

			// The parameter is a '~'-separated list of key-!ColorName entries, e.g.
			// "Ok-!Green~Failed-!Red". The value's string is matched against each key ignoring
			// case, so a Failed value gives a red brush.
			string[] p = parameter.ToString().Split(new char[] { '~' });

			foreach (string s in p)
			{
				string[] keyvaluepair = s.Split(new char[] { '-' });

				if (String.Compare(keyvaluepair[0], v, true) == 0)
				{
					if (keyvaluepair[1].StartsWith("!"))
					{
						string colorName = keyvaluepair[1].Substring(1);

						return (SolidColorBrush)new BrushConverter().ConvertFromString(colorName);
					}
					else
					{
						throw new ArgumentException("IResourceProvider value conversions not yet supported!");
					}
				}
			}

			// No key matched, so fall back to opaque red.
			return (new SolidColorBrush(Color.FromArgb(255, 255, 0, 0)));
		}

		public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
		{
			throw new NotImplementedException();
		}
	};
}
