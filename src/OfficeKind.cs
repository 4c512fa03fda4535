/*
 * Defines an enum naming three office content kinds: documents, spreadsheets and presentations.
 * With no explicit values, they take the default int values 0, 1 and 2 in declaration order.
 */
using Microsoft.Win32;
using System.Buffers.Binary;
using System.IO;
using System.Media;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Resources;
using System.Windows.Shapes;
using System.Windows.Threading;
using Clipboard = System.Windows.Clipboard;
using DrawingColor = System.Drawing.Color;
using DrawingRectangle = System.Drawing.Rectangle;
using Path = System.IO.Path;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using FontFamily = System.Windows.Media.FontFamily;
using Point = System.Windows.Point;

namespace DravoLor;

/// <summary>
/// Reordering or inserting members shifts these implicit numeric values, which matters wherever a
/// value is stored or compared as an integer.
/// </summary>
public enum OfficeKind
{
    Documents,
    Spreadsheets,
    Presentations
}
