/*
 * Declares delegate signatures: a predictor factory that takes a transform flag, and a handler
 * receiving old and new values.
 */
namespace VALSANO.Reactor.Client
{
	public class ksDelegates {
		internal class Factories {
			public delegate IPredictor Predictor(bool predictingTransform);
		}

		public delegate void PropertyChangeHandler(ksMultiType oldValue, ksMultiType newValue);
	}
}
