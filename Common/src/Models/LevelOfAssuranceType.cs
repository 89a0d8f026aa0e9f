/*
 * Assurance levels 2 to 4 keep their own numbers; Undefined is 0.
 */
namespace Common.Models;

public enum LevelOfAssuranceType {
    Undefined,
    Level2 = 2,
    Level3 = 3,
    Level4 = 4
}
