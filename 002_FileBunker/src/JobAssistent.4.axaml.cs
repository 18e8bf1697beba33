using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using FileBunker.Jobs;
using FileBunker.Kern;

namespace FileBunker;

public partial class JobAssistent : Window
{
}
