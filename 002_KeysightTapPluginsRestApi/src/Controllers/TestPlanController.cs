using Keysight.Tap.Plugins.RestApi.Adapters;
using Keysight.Tap.Plugins.RestApi.TapNode;
using Microsoft.AspNetCore.Mvc;
using OpenTap;
using Tap.Plugins.ObjectModel;
using Tap.Plugins.ObjectModel.Adapters;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Keysight.Tap.Plugins.RestApi.Controllers
{
    /// <summary>
    /// Hands the session's test plan operations to HTTP.
    /// </summary>
    [ControllerType(RestType.Session)]
    [Route("[controller]")]public class TestPlanController : ControllerBase
    {
        private TapSession _session;

        public TestPlanController(ITapSession tapSession)
        {
            _session = tapSession as TapSession;
        }

        /// <summary>
        /// The loaded test plan as XML
        /// </summary>
        [HttpGet]
        public IActionResult Get()
        {
            return Ok(_session.GetLoadedPlanXml());
        }

        /// <summary>
        /// Loads a test plan from XML (text/plain)
        /// </summary>
        /// <response code="400">The XML could not be loaded; the old plan stays</response>
        [HttpPost]
        public IActionResult Load([FromBody] string planXml, [FromQuery] string name = null)
        {
            if (planXml == null || !_session.TryLoadPlan(planXml, name))
                return BadRequest("The test plan could not be loaded");
            return Ok();
        }

        /// <summary>
        /// The steps of the plan, with the extra properties named
        /// </summary>
        [HttpGet("steps")]
        public IActionResult GetSteps([FromQuery] string[] properties)
        {
            return Ok(_session.GetSteps(properties, HttpContext));
        }

        /// <summary>
        /// Adds, moves, renames, enables and removes steps as the edited JSON of GET /testplan/steps says
        /// </summary>
        [HttpPost("steps")]
        public IActionResult SetSteps([FromBody] DObject steps)
        {
            var testPlan = new TestPlanWrapper(new string[0], _session.TestPlan);
            var actions = new Stack<AdapterAction>();
            var adapter = new HttpContextOptions(HttpContext);
            actions.Push(new AdapterAction(adapter, HttpContext, steps));

            var result = AdapterEngine.ReflectBack(steps, ref testPlan, actions);

            if (adapter.Options.ContainsKey(Utilities.TestPlanChanged))
            {
                _session.eventListener?.TestPlanChanged();
            }
            _session.UpdateBreakpoints(null);
            return Ok(result);
        }

        [HttpPost("run")]
        public IActionResult Run()
        {
            _session.RunPlan(_session.apiResultListener);
            return Ok();
        }

        [HttpPost("pause")]
        public IActionResult Pause()
        {
            _session.PauseNextPossibleStep(_session.apiResultListener);
            return Ok();
        }

        [HttpPost("abort")]
        public IActionResult Abort()
        {
            _session.AbortTestPlan();
            return Ok();
        }

        /// <summary>
        /// Waits for the run to end and gives its verdict
        /// </summary>
        /// <response code="408">The run did not end within the timeout (ms)</response>
        /// <response code="400">No run was started</response>
        [HttpGet("wait")]
        public IActionResult Wait([FromQuery] int timeout = -1)
        {
            try
            {
                return Ok(_session.WaitForCompletion(timeout));
            }
            catch (TimeoutException e)
            {
                return StatusCode(408, e.Message);
            }
            catch (InvalidOperationException e)
            {
                return BadRequest(e.Message);
            }
        }

        [HttpGet("breakpoints")]
        public IActionResult GetBreakpoints()
        {
            return Ok(_session.GetToggledStepIds());
        }

        /// <summary>
        /// Toggles the breakpoint of a step
        /// </summary>
        [HttpPost("breakpoints/{stepId}")]
        public IActionResult ToggleBreakpoint(string stepId)
        {
            return Ok(_session.UpdateBreakpoints(stepId));
        }

        /// <summary>
        /// Sends the run held at a break to another step
        /// </summary>
        /// <response code="400">No step is held at a break</response>
        [HttpPost("jump/{stepId}")]
        public IActionResult Jump(string stepId)
        {
            var jumpToStep = _session.jumpToStepAction;
            if (jumpToStep == null || !Guid.TryParse(stepId, out var id))
                return BadRequest("No step is held at a break");
            jumpToStep(id);
            return Ok();
        }

        [HttpGet("externalparameters")]
        public IActionResult GetExternalParameters()
        {
            return Ok(_session.GetExternalParameters());
        }

        [HttpPost("externalparameters")]
        public IActionResult SetExternalParameters([FromBody] DObject externalParameters)
        {
            return Ok(_session.SetExternalParameters(externalParameters));
        }

        /// <summary>
        /// Where the selected steps may go
        /// </summary>
        [HttpPost("allowaschild")]
        public IActionResult AllowAsChild([FromBody] List<string> stepIds)
        {
            return Ok(_session.AllowAsChild(stepIds));
        }

        /// <summary>
        /// Where a new step of the type may go
        /// </summary>
        /// <response code="400">No step type has that name</response>
        [HttpGet("allowaschild/{stepType}")]
        public IActionResult AllowAsChild(string stepType)
        {
            var type = PluginManager.GetPlugins<ITestStep>().FirstOrDefault(t => t.FullName == stepType);
            if (type == null)
                return BadRequest("Unknown step type: " + stepType);
            return Ok(_session.AllowAsChild(type));
        }
    }
}
