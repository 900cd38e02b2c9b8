namespace Dalvavo { static partial class LogDrive {} }
