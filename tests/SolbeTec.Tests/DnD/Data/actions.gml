/// @DnDAction : Test.Variables.Set
/// @DnDVersion : 1
/// @DnDHash : 0A1B2C3D
/// @DnDArgument : "var" "score"
/// @DnDArgument : "value" "10"
score = 10;

/// @DnDAction : Test.Variables.Set
/// @DnDVersion : 1
/// @DnDHash : 4E5F6A7B
/// @DnDArgument : "var" "lives"
/// @DnDArgument : "value" "3"
lives = 3;

/// @DnDAction : Test.Variables.Set
/// @DnDVersion : 1
/// @DnDHash : 5C6D7E8F
/// @DnDDisabled : 1
/// @DnDArgument : "var" "lives"
/// @DnDArgument : "value" "0"
