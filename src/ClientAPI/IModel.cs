/*
 * Reads a model's time and execution state, sends ModelCommand values, and saves or restores its
 * state to a file.
 */
namespace NationalInstruments.VeriStand.ClientAPI
{
  public interface IModel
  {
	Error GetModelExecutionState(out double time, out ModelState state);
	Error SetModelExecutionState(ModelCommand command);
	Error SaveModelState(string filepath);
	Error RestoreModelState(string filepath);
  }
}
