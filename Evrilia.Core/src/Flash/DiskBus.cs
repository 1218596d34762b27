namespace Evrilia.Core.Flash;

/// <summary>How a disk is attached; only card readers are ever written.</summary>
public enum DiskBus { Unknown, Usb, Sd, Mmc }
