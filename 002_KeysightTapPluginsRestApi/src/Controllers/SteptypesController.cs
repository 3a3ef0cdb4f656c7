/*
 * Lists every browsable test step type with two flags telling whether it can be inserted at a
 * given spot in the loaded plan. Both GET actions first work out a starting permission: for the
 * plan, whether it is unlocked; for a step, whether no ancestor is read-only or a locked plan.
 * GetFormattedSteps then narrows that permission for each type using TestStepList.AllowChild and
 * writes the results into CanAddSibling and CanAddChild.
 */
using Keysight.Tap.Plugins.RestApi.TapNode;
using Microsoft.AspNetCore.Mvc;
using OpenTap;
using Tap.Plugins.ObjectModel;
using Tap.Plugins.ObjectModel.Serializers;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Keysight.Tap.Plugins.RestApi.Controllers
{
    [Route("[controller]")]
    [ControllerType(RestType.Session)]
    public class SteptypesController : ControllerBase
    {
        private static readonly TraceSource RestLog =  HelperMethods.CreateRestDebugSource(RestApiServer.StandardLogSourceName);

        private readonly TapSession session;
        
        public SteptypesController(ITapSession tapSession)
        {
            session = tapSession as TapSession;
        }
        
        /// <summary>
        /// Get all available teststeps and if they can be inserted at the current context.
        /// </summary>
        /// <response code="200">OK</response>
        /// <response code="400">Bad Request - No testplan is currently loaded</response>
        [HttpGet]
        public IActionResult GetStepTypesPlanContext()
        {
            if (session.TestPlan == null)
                return BadRequest("No TestPlan loaded");

            // A locked plan makes every type report false for both flags.
            var canAdd = !session.TestPlan.Locked;

            DArray result = GetFormattedSteps(canAdd, session.TestPlan);
            return Ok(result); //OK
        }
        
        /// <summary>
        /// Get all available teststeps and if they can be inserted at the current context.
        /// </summary>
        /// <response code="200">OK</response>
        /// <response code="204">No Content - Id specified does not match any steps</response>
        /// <response code="400">Bad Request - No testplan is currently loaded</response>
        [HttpGet("{stepId}")]
        public IActionResult GetStepTypesStepContext(string stepId)
        {
            if (session.TestPlan == null)
                return BadRequest("No TestPlan loaded");

            // Searches steps at every depth and compares ids as strings, so stepId must match the
            // id's ToString form exactly.
            var testStep = session.TestPlan.Steps.RecursivelyGetAllTestSteps(TestStepSearch.All)
                .Where(s=>s.Id.ToString() == stepId).FirstOrDefault();
            if (testStep == null)
            {
                // An unknown id yields 204 with an empty body rather than an error code.
                return NoContent();
            }
            
            var canAdd = DetermineCanAdd(testStep);
            var result = GetFormattedSteps(canAdd, testStep);
            return Ok(result); //OK
        }

        /// <summary>
        /// A type is included when it has no BrowsableAttribute or has one set to true; types
        /// marked non-browsable are left out.
        /// </summary>
        private DArray GetFormattedSteps(bool canAddInit, ITestStepParent step)
        {   
            // Get steps
            List<Type> testStepTypes = PluginManager.GetPlugins<ITestStep>()
                .Where(stepType =>
                    stepType.GetAttribute<System.ComponentModel.BrowsableAttribute>() == null ||
                    stepType.GetAttribute<System.ComponentModel.BrowsableAttribute>().Browsable)
                .ToList();
            
            var result = new DArray();
            foreach (var testStepType in testStepTypes)
            {    
                DataObject testStep = new DObject();
                AdapterEngine.Reflect(ref testStep, testStepType);

                var canAdd = canAddInit;
                // Insertion as a child also needs the context's own child list to be writable.
                var hasRoom = canAdd && !step.ChildTestSteps.IsReadOnly;
                
                // Determine if it can be added to current context
                if (step is TestPlan)
                {
                    // At plan level, CanAddSibling means the type may sit at the top of the plan,
                    // and CanAddChild is always false.
                    canAdd = canAdd && TestStepList.AllowChild(typeof(TestPlan), testStepType);
                    hasRoom = false;
                }else if (step is ITestStep)
                {
                    // For a step, the sibling check uses the parent's type and the child check
                    // uses the step's own type. For example, a type that its parent accepts but
                    // the step rejects gets CanAddSibling true and CanAddChild false.
                    canAdd = canAdd && TestStepList.AllowChild(step.Parent.GetType(), testStepType);
                    hasRoom = hasRoom && TestStepList.AllowChild(step.GetType(), testStepType);
                }

                ((DObject) testStep)["CanAddChild"] = new DValue(hasRoom);
                ((DObject) testStep)["CanAddSibling"] = new DValue(canAdd);

                result.Add(testStep);
            }
            return result;
        }

        /// <summary>
        /// Walks up from the step's parent to the root and stops at the first ancestor whose child
        /// list is read-only or that is a locked plan. The step's own child list is not checked
        /// here; GetFormattedSteps handles that through hasRoom.
        /// </summary>
        private bool DetermineCanAdd(ITestStep step)
        {
            ITestStepParent parent = step.Parent;
            var canAdd = true;
            while (parent != null)
            {
                if (parent.ChildTestSteps.IsReadOnly || parent is TestPlan && ((TestPlan) parent).Locked)
                {
                    canAdd = false;
                    break;
                }
                parent = parent.Parent;
            }

            return canAdd;
        }
    }
}
