using System.Runtime.CompilerServices;

// The tests read what internal builders make (the ESC/POS receipt bytes) without a printer.
[assembly: InternalsVisibleTo("dalsaNo.Tests")]
