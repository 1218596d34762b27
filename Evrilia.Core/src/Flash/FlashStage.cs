namespace Evrilia.Core.Flash;

public enum FlashStage { Checking, Writing, Verifying, Finished, Failed }
