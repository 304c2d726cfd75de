// Files that import both System.Windows.Input and DralaFen.App.Models name a bare InputType.
global using InputType = DralaFen.App.Models.InputType;
